/*
 * Hosts an ActiveX control in Windows Forms through AxHost; the constructor only passes the given
 * CLSID string to the base class.
 */
using System.Timers;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using AxHost = System.Windows.Forms.AxHost;
using ClassInterfaceAttribute = System.Runtime.InteropServices.ClassInterfaceAttribute;
using COMException = System.Runtime.InteropServices.COMException;

namespace Dalveren.WGearCore
{
    internal class CActiveX : AxHost {

        internal CActiveX(string AxCLSID)
            : base(AxCLSID) {
                          
        }

    }
}
