/*
 * Describes how an application is installed and uninstalled. InstallSetting holds install and
 * uninstall modes, the target directory, the display name and run flags, and nests one ShortCut
 * that holds shortcut options.
 */
namespace Dalveren.Config
{
    public class ShortCut
    {
        public bool Enabled;
        public string Name;
        public string StartMenuFolder;
        public string Parameters;
        public ShortCut()
        {
            this.Enabled = false;
            this.Name = string.Empty;
            this.StartMenuFolder = string.Empty;
            this.Parameters = string.Empty;
        }
    }

    public class InstallSetting
    {
        public bool IsUpdate;
        public bool AllUser;
        public InstallMode InstallMode;
        public InstallMode UninstallMode;
        public ShortCut Shortcut;
        public string InstallDir;
        public bool AutoRun;
        public string DisplayName;
        public bool RunAfterInstall;
        public InstallSetting()
        {
            this.IsUpdate = false;
            // New settings default to an all-users install.
            this.AllUser = true;
            this.InstallMode = InstallMode.Auto;
            this.UninstallMode = InstallMode.Auto;
            // Each instance creates its own ShortCut, so Shortcut is non-null after construction
            // and instances do not share one.
            this.Shortcut = new ShortCut();
            this.InstallDir = string.Empty;
            this.AutoRun = false;
            this.DisplayName = string.Empty;
            // Running after install is on by default, while AutoRun stays off.
            this.RunAfterInstall = true;
        }
    }
}
