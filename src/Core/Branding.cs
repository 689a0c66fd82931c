/*
 * Holds compile-time constants for the product name, a mark string, a tab label, a data folder
 * name and two boolean flags.
 */
namespace IdsIfcValidator.Core
{
    /// <summary>
    /// Настройки брендинга.
    /// </summary>
    internal static class Branding
    {
        public const string Name = "IDS Core";
        public const string Mark = "ids_core";
        public const string Tab = "IDS Core";
        public const string DataFolder = "IdsIfcValidator";

        public const bool ShowLogo = true;

        public const bool Licensed = true;
    }
}
