namespace NorbeTo.Core.Plugins
{
    public class VersionInfo
    {
        public required HostApp HostApp;

        public required string Version;

        public string? Folder;

        /// <summary>
        /// Windows root registry key of nstallation for an installer like Archicad, where the HostApp is in registry
        /// </summary>
        public string? RegistryRoot;

        /// <summary>
        /// Windows local storage path of nstallation for an installer like Blender, where the HostApp is not in registry
        /// </summary>
        public string? LocalStorage;
        public string? PackagesRoot;

        public override string ToString()
        {
            // PackagesRoot is not included in this text form.
            return $"{{ \"App\" : \"{HostApp}\", \"Version\" : \"{Version}\", \"Folder\" : \"{Folder}\", \"RegistryRoot\" : \"{RegistryRoot}\", \"LocalStorage\" : \"{LocalStorage}\" }}";
        }
    }
}
