namespace BriraDex.Power.Protocol.Core.V1
{
    /// <summary>
    /// The software version one module of a supply reports, e.g. GROUNDED or FLOATING.
    /// </summary>
    public class ModuleVersion
    {
        private readonly string detail;

        public ModuleVersion(string name, string version, string detail)
        {
            Name = name;
            Version = version;
            this.detail = detail;
        }

        /// <summary>
        /// Gets the module name.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets the version text as the module reported it.
        /// </summary>
        public string Version { get; }

        /// <summary>
        /// "NAME=version", with the detail in brackets when there is one.
        /// </summary>
        public override string ToString()
        {
            return Name + "=" + Version + (string.IsNullOrEmpty(detail) ? "" : " (" + detail + ")");
        }
    }
}
