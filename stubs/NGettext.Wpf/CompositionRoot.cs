// Stand-in for NGettext.Wpf, which no registry serves: only the call that the configurator makes
// at start-up.
namespace NGettext.Wpf
{
    public static class CompositionRoot
    {
        static ICatalog s_catalog;

        /// <summary>
        /// Loads the catalog of the domain from ./Locale for the current UI culture, so that
        /// translations exist before the main window opens. The configurator passes null as the
        /// second argument, and this stand-in takes nothing from it.
        /// </summary>
        public static void Compose(string domainName, object dispatcher)
        {
            s_catalog = new Catalog(domainName, "Locale");
        }
    }
}
