/*
 * Pairs a name with a value, such as a SubsysID with its model name or a zone type with its
 * temperature.
 */
namespace Utilities.Device
{
    public class NameValuePair
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
