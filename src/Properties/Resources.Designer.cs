namespace MultiSportFirmwareReprogrammer.Properties
{
    using System.Resources;

    /// <summary>
    /// Reaches the strings of Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceMan;

        /// <summary>
        /// The ResourceManager of Resources.resx, made on first use.
        /// </summary>
        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new ResourceManager("MultiSportFirmwareReprogrammer.Properties.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }
    }
}
