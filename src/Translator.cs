/*
 * Holds the app-wide NGettext catalog, loaded under the assembly's name from ./locale, plus a
 * pass-through marker for extraction.
 */
namespace ZalteNo
{
    public static class Translator
    {
        //Append no-op attrib for xgettext extracting
        public static string gettextNoop(string messageId) { return messageId; }
        public static readonly NGettext.ICatalog gettext 
            = new NGettext.Catalog(typeof(Translator).Assembly.GetName().Name, "./locale");
    }
}
