/*
 * Declares the four calls that COM clients make on the component. InterfaceIsDual exposes them
 * through both the vtable and IDispatch for late-bound callers, and the fixed Guid keeps the
 * interface id the same across registrations.
 */
using System.Runtime.InteropServices;

namespace Pathway
{
    [ComVisible(true)]
    [Guid("1B63C557-DFC8-4DCE-B60B-2D6ED888B751")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface ICOMGIS
    {
        void Ping();
        void Return();
        void Display(string level, string data);
        void Parameters(string gisPath, string propertyLayer, string propertyRefFld,
            string titleLayer, string titleRefFld, string parcelLayer, string parcelRefFld,
            string streetLayer, string streetRefFld, string delimiter, string gisParams);
    }
}
