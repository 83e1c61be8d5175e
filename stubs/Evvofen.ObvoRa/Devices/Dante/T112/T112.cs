// Stand-in for the maker's Evvofen.ObvoRa library (not served): the T112, a Titan One frame with a Dante interface.
using Evvofen.ObvoRa.Devices.TitanOne;

namespace Evvofen.ObvoRa.Devices.Dante.T112
{
    public class T112 : TitanOneFrame
    {
        public T112(string danteServicePath) { }
    }
}
