/*
 * Extends the folder model with a printer's name and listening port.
 */
namespace dramerio.Obiwan.UI.Models
{
    public class ConfiguredPrinter : ConfiguredDirectory
    {
        public string Name { get; set; }
        public int Port { get; set; }
    }
}
