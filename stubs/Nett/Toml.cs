// Stand-in for the Nett TOML library, which no registry serves: only the call that the
// configurator makes, handed on to Tomlyn.
using Tomlyn;

namespace Nett
{
    public static class Toml
    {
        /// <summary>
        /// Reads TOML text into a new T; tables and keys are matched to property names as they are
        /// written (System, FactoryMode).
        /// </summary>
        public static T ReadString<T>(string text) where T : class, new()
        {
            return Tomlyn.Toml.ToModel<T>(text, null, new TomlModelOptions { ConvertPropertyName = name => name });
        }
    }
}
