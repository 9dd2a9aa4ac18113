/*
 * Declares the HWModules namespace's shared delegate signatures, a struct of four doubles and a
 * six-member enumeration, with no behavior of its own.
 */
#region Using Directives
using System;
using System.Text;
using Microsoft.SPOT;
using Microsoft.SPOT.Hardware;
using SWModules;
#endregion

namespace HWModules
{
    public delegate void SendLineDelegate(StringBuilder sb);
    public delegate void UartDataReceivedEventHandler(object sender, Microsoft.SPOT.EventArgs e);

    public struct PTHData
    {
        public double canPressure;
        public double canP_Temperature;
        public double canHumidity;
        public double canH_Temperature;
    }
    /// <summary>
    /// Members take the default values zero through five in declaration order.
    /// </summary>
    public enum MbInterrupt
    {
        CH07IRQ,
        CH08IRQ,
        CH09IRQ,
        CH10IRQ,
        CH11IRQ,
        CH12IRQ,
    }
}
