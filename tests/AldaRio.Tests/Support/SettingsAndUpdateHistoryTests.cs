using AldaRio.Client;
using AldaRio.Shared;
using Xunit;

namespace AldaRio.Tests.Support;

[Collection(SupportProfile.Name)]
public class SettingsAndUpdateHistoryTests
{
    [Fact]
    public void SettingsRoundTripKeepsRoutesKeysAndProfilesUnderTheChosenDataRoot()
    {
        var initialExe = Path.Combine(TestProfile.Root, "support-initial", "AldaRio.Client.exe");
        var publish = new LocalRouteEntryState(RouteKind.Publish, TransportKind.Tcp, "Web", "support-web", "127.0.0.1", 8080, "", "", RouteTargetProxyMode.Manual, "corp");
        var listen = new LocalRouteEntryState(RouteKind.Listen, TransportKind.Udp, "Dns", "support-dns", "127.0.0.1", 5353, "support-web", "", RouteTargetProxyMode.Direct, "corp");
        try
        {
            // Values are saved raw. The asserts below show how Load trims and lower-cases them.
            new ClientLocalSettingsStore().Save(new ClientLocalSettings
            {
                ServerUrl = "ws://127.0.0.1:5080/ws",
                AccessKey = " support-key ",
                NodeId = " Support-Node ",
                AppId = "APP-SUPPORT",
                SavedAccessKeys = ["support-older-key"],
                AppAccessKeyBindings = [new AppAccessKeyBindingState("APP-SUPPORT", "support-older-key"), new AppAccessKeyBindingState("app-gone", "unknown-key")],
                ProxySettings = new ProxyConnectionSettings(ProxyConnectionMode.Manual, "http://127.0.0.1:3128", false, "u", "p"),
                Routes = [publish, listen],
                DataStorageMode = "nearInitial",
                InitialExecutablePath = initialExe,
            });

            var store = new ClientLocalSettingsStore();
            var dataRoot = Path.Combine(Path.GetDirectoryName(initialExe)!, "data");
            // In "nearInitial" mode, data lives in a "data" folder beside the initial executable.
            Assert.Equal(Path.Combine(dataRoot, "client-settings.json"), store.SettingsPath);
            Assert.Equal(Path.Combine(dataRoot, "logs"), store.LogsRoot);
            Assert.Equal(Path.Combine(dataRoot, "state"), store.StateRoot);

            var loaded = store.Load();
            Assert.Equal("support-node", loaded.NodeId);
            Assert.Equal("app-support", loaded.AppId);
            // The current key, trimmed, is appended after the older saved key.
            Assert.Equal(["support-older-key", "support-key"], loaded.SavedAccessKeys);
            // The binding for an app that is not known is dropped, and the app id is lower-cased.
            Assert.Equal([new AppAccessKeyBindingState("app-support", "support-older-key")], loaded.AppAccessKeyBindings);
            Assert.Equal(new ProxyConnectionSettings(ProxyConnectionMode.Manual, "http://127.0.0.1:3128", false, "u", "p"), loaded.ProxySettings);
            Assert.Equal(publish, loaded.Routes[0]);
            // A Listen route loses its target proxy mode and profile name on load. The Publish
            // route keeps them.
            Assert.Equal(listen with { TargetProxyMode = null, TargetProxyProfileName = null }, loaded.Routes[1]);
            var profile = Assert.Single(loaded.RouteProfiles);
            // One profile is keyed by the id of the trimmed access key and the normalized node id.
            Assert.Equal((AccessControlHelpers.ComputeAccessKeyId("support-key"), "support-node"), (profile.AccessKeyId, profile.NodeId));
            Assert.Equal(loaded.Routes, profile.Routes);

            // A current file that cannot be read is not overwritten by the copy an earlier run left in the instance folder.
            File.Copy(store.SettingsPath, Path.Combine(ClientLocalSettingsStore.SharedRoot, "instances", store.InstanceKey, "client-settings.json"), overwrite: true);
            File.WriteAllText(store.SettingsPath, "{ unreadable");
            // Load of an unreadable current file must leave that file as it is.
            store.Load();
            Assert.Equal("{ unreadable", File.ReadAllText(store.SettingsPath));
        }
        finally
        {
            // The storage mode is reset to "appData" because the settings pointer is process-wide
            // and later tests depend on it.
            var store = new ClientLocalSettingsStore();
            var settings = store.Load();
            settings.DataStorageMode = "appData";
            store.Save(settings);
        }

        // In "appData" mode, logs go under SharedRoot/instances/<InstanceKey>/logs.
        Assert.Equal(Path.Combine(ClientLocalSettingsStore.SharedRoot, "instances", new ClientLocalSettingsStore().InstanceKey, "logs"), new ClientLocalSettingsStore().LogsRoot);
    }

    [Fact]
    public void UpdateRootsFollowTheirStorageModes()
    {
        var initialExe = Path.Combine(TestProfile.Root, "support-roots", "AldaRio.Client.exe");
        var custom = Path.Combine(TestProfile.Root, "support-custom-downloads");
        var settings = new ClientLocalSettings
        {
            UpdateInstallMode = "nearInitial",
            UpdateDownloadMode = "custom",
            UpdateDownloadCustomDirectory = " " + custom + " ",
            InitialExecutablePath = initialExe,
        };

        // In "nearInitial" mode the install root is "apps" beside the initial executable.
        Assert.Equal(Path.Combine(TestProfile.Root, "support-roots", "apps"), ClientLocalSettingsStore.ResolveUpdateInstallRoot(settings));
        // The custom download directory is trimmed.
        Assert.Equal(custom, ClientLocalSettingsStore.ResolveUpdateDownloadRoot(settings));
        var instanceKey = new ClientLocalSettingsStore().InstanceKey;
        // When a version string is given, it names the folder instead of the version id.
        Assert.Equal(Path.Combine(TestProfile.Root, "support-roots", "apps", instanceKey, "1.2.3"), ClientLocalSettingsStore.ResolveVersionAppDirectory("v-9", "1.2.3", settings));
        // A relative "../v-9" still resolves inside the apps root.
        Assert.StartsWith(Path.Combine(TestProfile.Root, "support-roots", "apps") + Path.DirectorySeparatorChar, ClientLocalSettingsStore.ResolveUpdateStagingDirectory("../v-9", settings));

        settings.UpdateDownloadCustomDirectory = null;
        settings.UpdateInstallMode = "appData";
        Assert.Equal(ClientLocalSettingsStore.DownloadsRoot, ClientLocalSettingsStore.ResolveUpdateDownloadRoot(settings));
        // Without a version string, the version id names the folder.
        Assert.Equal(Path.Combine(ClientLocalSettingsStore.AppsRoot, instanceKey, "v-9"), ClientLocalSettingsStore.ResolveVersionAppDirectory("v-9", null, settings));
    }

    [Fact]
    public void HistoryOffersRollbackToAnExistingSourceAndRemembersSuppressedVersions()
    {
        var store = new ClientUpdateSafetyStore();
        var source = Path.Combine(TestProfile.Root, "support-history", "old", "AldaRio.Client.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(source)!);
        File.WriteAllText(source, "old");
        var current = Path.Combine(TestProfile.Root, "support-history", "new", "AldaRio.Client.exe");
        var gone = Path.Combine(TestProfile.Root, "support-history", "gone", "AldaRio.Client.exe");
        var now = DateTimeOffset.UtcNow;
        store.UpsertHistoryEntry(new ClientUpdateHistoryEntry("support-a1", now, now, "manual", "pending", "sv-1", "1.0.0", source, "tv-2", "2.0.0", current, "prepared"));
        // Same attempt id, so this replaces the pending entry; only one entry remains for
        // "support-a1".
        store.UpsertHistoryEntry(new ClientUpdateHistoryEntry("support-a1", now, now, "manual", "succeeded", "sv-1", "1.0.0", source, "tv-2", "2.0.0", current, "ok"));
        store.UpsertHistoryEntry(new ClientUpdateHistoryEntry("support-a2", now, now, "manual", "succeeded", "sv-0", "0.9.0", gone, "tv-3", "3.0.0", current + ".3", "ok"));

        // A candidate is offered only if its source executable exists. The "gone" source of
        // "support-a2" is never created, so its lookup returns null.
        var candidate = store.TryGetRollbackCandidate(current, "2.0.0");
        Assert.Equal(new ClientUpdateRollbackCandidate("support-a1", "sv-1", "1.0.0", source, Path.GetDirectoryName(source)!), candidate);
        Assert.Single(store.LoadHistoryEntries(), entry => entry.AttemptId == "support-a1");
        Assert.Null(store.TryGetRollbackCandidate(current + ".3", "3.0.0"));

        store.SuppressAutoUpdateVersion("tv-2", "2.0.0", "manual rollback");
        // Suppression is persisted and matches on version id alone; a new store instance sees it.
        Assert.True(new ClientUpdateSafetyStore().IsAutoUpdateSuppressed("tv-2", null));
        // A different id with the same version string is not suppressed.
        Assert.False(store.IsAutoUpdateSuppressed("tv-4", "2.0.0"));
    }
}
