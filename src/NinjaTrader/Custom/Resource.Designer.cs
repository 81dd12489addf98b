namespace NinjaTrader.Custom
{
    public partial class Resource
    {
        private static System.Resources.ResourceManager resourceManager;
        private static System.Globalization.CultureInfo resourceCulture = null;

        /// <summary>
        /// Looks up this assembly's embedded NinjaTrader.Custom.Resource texts (Resource.resx).
        /// </summary>
        public static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceManager == null)
                    resourceManager = new System.Resources.ResourceManager("NinjaTrader.Custom.Resource", typeof(Resource).Assembly);
                return resourceManager;
            }
        }
    }
}
