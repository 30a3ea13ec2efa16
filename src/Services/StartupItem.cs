namespace SelneRia.Services
{
    public class StartupItem
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Command { get; set; } = "";
        public StartupSource Source { get; set; }
        public bool IsEnabled { get; set; }
        /// <summary>
        /// Not initialised, so it stays null unless it is set.
        /// </summary>
        public string FilePath { get; set; }

        /// <summary>
        /// The registry view a Run value was read from; a machine entry may exist only in the
        /// 32-bit view.
        /// </summary>
        public Microsoft.Win32.RegistryView View { get; set; }

        /// <summary>
        /// Any unlisted source value shows as "未知".
        /// </summary>
        public string SourceName => Source switch
        {
            StartupSource.CurrentUserRun => "当前用户启动项 (HKCU)",
            StartupSource.MachineRun => "系统启动项 (HKLM)",
            StartupSource.StartupFolder => "当前用户启动文件夹",
            StartupSource.CommonStartupFolder => "系统启动文件夹",
            _ => "未知"
        };

        public string StatusText => IsEnabled ? "已启用" : "已禁用";
    }
}
