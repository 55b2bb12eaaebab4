using System;
using System.Collections;
using System.IO;
using CoreEngine.BundleManager;
using CoreEngine.CoroutineExtension;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>ServerConfig's sources and settings, bundle versions, coroutine values.</summary>
    public class ConfigTests
    {
        [Fact]
        public void SettingsAreReadByNameAndKeptThroughSerialization()
        {
            var config = Scene.MakeConfig();
            config["Server"] = "http://127.0.0.1/";
            Assert.Equal("http://127.0.0.1/", config["Server"]);
            Assert.Equal(string.Empty, config["Missing"]);

            // As Unity saves and loads the asset, through the interface.
            var settings = (ISerializationCallbackReceiver)config.mSettings;
            settings.OnBeforeSerialize();
            config.mSettings.Clear();
            settings.OnAfterDeserialize();
            Assert.Equal("http://127.0.0.1/", config["Server"]);
        }

        [Fact]
        public void SourcesAreSubstitutedAndFiltered()
        {
            using (var scene = new Scene())
            {
                Application.dataPath = "/data";
                Application.streamingAssetsPath = "/streaming";
                string bundled = scene.Root + "Linux/";
                Directory.CreateDirectory(bundled);
                var config = Scene.MakeConfig(
                    Scene.Url("$(Server)/$(Platform)/$(Profile)/$(DataPath)$(StreamingAssetsPath)$(PersistentDataPath)/"),
                    Scene.Bundled(scene.Root + "$(Platform)/"),
                    Scene.Bundled(scene.Root + "missing/"),
                    new ServerConfig.BundleSourceEntry { mActive = false, mLocation = ServerConfig.BundleLocation.URL, mPath = "inactive" },
                    new ServerConfig.BundleSourceEntry { mActive = true, mLocation = ServerConfig.BundleLocation.Editor, mPath = "editor" });
                config["Server"] = "/srv";

                var locations = new ServerConfig.LocationInfo[2];
                config.CurrentBundleLocations.CopyTo(locations, 0);
                Assert.Equal(2, config.CurrentBundleLocations.Count);
                Assert.Equal("file:///srv/Linux/Default//data/streaming" + Application.persistentDataPath + "/", locations[0].mPath);
                Assert.Equal(BundleVersion.Precision.Patch, locations[0].mPrecision);
                Assert.Equal("file:///" + bundled, locations[1].mPath);
                Assert.Equal(BundleVersion.Precision.Minor, locations[1].mPrecision);

                // URL sources only while the bundle source setting is Network.
                PlayerPrefs.SetInt(ServerConfig.BundleSourceKey, (int)ServerConfig.EditorBundleSource.Local);
                Assert.Single(config.CurrentBundleLocations);
                PlayerPrefs.SetInt(ServerConfig.BundleSourceKey, (int)ServerConfig.EditorBundleSource.Network);
            }
        }

        [Fact]
        public void PlatformAndProfileAreChosen()
        {
            var config = Scene.MakeConfig();
            var second = ScriptableObject.CreateInstance<PlatformConfig>();
            var profile = ScriptableObject.CreateInstance<ProfileConfig>();
            profile.name = "Other";
            second.ProfileConfigs = new[] { profile };
            SceneFields.Set(config, "mValidPlatforms", new[] { config.mValidPlatforms[0], second });
            Assert.Same(config.mValidPlatforms[0], config.CurrentBuildConfig);

            // The editor override is read from PlayerPrefs in the editor only.
            PlayerPrefs.SetInt(ServerConfig.EditorBundleConfigOverrideKey, 1);
            PlayerPrefs.SetInt(ServerConfig.PlatformOverrideKey, 1);
            Assert.Same(config.mValidPlatforms[0], config.CurrentBuildConfig);
            Application.isEditor = true;
            Assert.Same(second, config.CurrentBuildConfig);
            Application.isEditor = false;
            PlayerPrefs.SetInt(ServerConfig.EditorBundleConfigOverrideKey, 0);

            Assert.Equal("Default", config.CurrentProfile.name);
            var other = ScriptableObject.CreateInstance<ProfileConfig>();
            other.name = "Staging";
            config.mValidPlatforms[0].ProfileConfigs = new[] { config.CurrentProfile, other };
            Assert.Same(other, config.SetCurrentProfileByName("Staging"));
            Assert.Same(other, config.CurrentProfile);
            Assert.Null(config.SetCurrentProfileByName("Nothing", false));
        }

        [Fact]
        public void BundleVersionsCompareWithPrecisionAndStep()
        {
            var version = new BundleVersion(1, 2, 3);
            Assert.True(version.CompareTo(new BundleVersion(1, 2, 9)) < 0);
            Assert.Equal(0, version.CompareTo(new BundleVersion(1, 2, 9), BundleVersion.Precision.Minor));
            Assert.True(version.CompareTo(new BundleVersion(1, 1, 9), BundleVersion.Precision.Minor) > 0);
            Assert.Equal(0, version.CompareTo(new BundleVersion(1, 9, 9), BundleVersion.Precision.Major));

            Assert.Equal("1.2.4", version.Next(BundleVersion.Precision.Patch).ToString());
            Assert.Equal("1.3.0", version.Next(BundleVersion.Precision.Minor).ToString());
            Assert.Equal("2.0.0", version.Next(BundleVersion.Precision.Major).ToString());
            Assert.Equal(version, version.Next(BundleVersion.Precision.None));
            Assert.Equal(version, BundleVersion.FromIdentifier(version.Identifier));
        }

        [Fact]
        public void BundleDataAndConfigurationAreReadFromJson()
        {
            var data = BundleData.LoadFromContent("{\"words\":{\"size\":42,\"version\":{\"maj\":1,\"min\":0,\"rev\":2},\"resourceType\":\"Text\",\"IncrementOnNextUpload\":1},\"bare\":{}}");
            Assert.Equal(42L, data["words"].Size);
            Assert.Equal("1.0.2", data["words"].Version.ToString());
            Assert.Equal("Text", data["words"].ResourceType);
            Assert.Equal(BundleVersion.Precision.Minor, data["words"].IncrementOnNextUpload);
            Assert.Equal(BundleVersion.Zero, data["bare"].Version);
            Assert.Equal("Undefined", data["bare"].ResourceType);
            Assert.Equal(BundleVersion.Precision.Patch, data["bare"].IncrementOnNextUpload);

            var configuration = BMConfiguration.LoadFromContent("{\"bundleSuffix\":\"bin\",\"downloadThreadsCount\":\"many\"}");
            Assert.Equal("bin", configuration.BundleSuffix);
            Assert.Equal(1, configuration.DownloadThreadCount);
            Assert.Equal(2, configuration.DownloadRetryTime);
        }

        [Fact]
        public void CoroutineHandsBackValueOrRethrows()
        {
            var gameObject = new GameObject("host");
            var host = gameObject.AddComponent<Host>();
            var value = host.StartCoroutine<string>(Yields(null, 5, "done", "later"));
            var failed = host.StartCoroutine<string>(Throws());
            Assert.Null(value.Value);

            Scene.Frames(() => value.Value != null);

            Assert.Equal("done", value.Value);
            Assert.Throws<InvalidOperationException>(() => failed.Value);
            UnityEngine.Object.Destroy(gameObject);
        }

        private static IEnumerator Yields(params object[] values)
        {
            foreach (var value in values)
            {
                yield return value;
            }
        }

        private static IEnumerator Throws()
        {
            yield return null;
            throw new InvalidOperationException("broken");
        }

        private class Host : MonoBehaviour
        {
        }
    }
}
