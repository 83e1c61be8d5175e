// Stand-in for the maker's Evvofen.Iednet library (not served), kept in the Evvofen.ObvoRa stand-in:
// an I24 object property, holding the value last read from or written to the device.
namespace Evvofen.Iednet.I24.Types
{
    public class I24Property<T>
    {
        public T PropValue { get; set; }
    }
}
