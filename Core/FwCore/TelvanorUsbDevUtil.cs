using System.Collections.Generic;

namespace FwCore
{
    /// <summary>
    /// Описания известных USB-устройств Telvanor.
    /// </summary>
    public static class TelvanorUsbDevUtil
    {
        /// <summary>
        /// Таблица известных продуктов: те, что опознаёт HidUtils.UsbAdapterUtils.TryGetDevTypeAndSubtypeForUSBVidPid.
        /// </summary>
        public static ISet<UsbDescriptor> ProductDescriptors { get; } = new HashSet<UsbDescriptor>
        {
            new UsbDescriptor(1240, new[] { 63 }, (int)DevTypeEnum.Forteresse, (int)DevSubTypeEnum.FireFighter_RR_Pro, 0,
                "Пыльный артефакт RR-PRO (2016г)",
                UsbTypeEnum.Invalid),
            new UsbDescriptor(11193, new[] { 0 }, (int)DevTypeEnum.Forteresse, (int)DevSubTypeEnum.TOSI_FlatScreen, 0,
                "Пыльный артефакт RR-PROisp.UMT",
                UsbTypeEnum.Invalid),
            new UsbDescriptor(11193, new[] { 0 }, (int)DevTypeEnum.Forteresse, (int)DevSubTypeEnum.DSP_FlatScreen, 0,
                "Пыльный артефакт Tablo-RR-PRO",
                UsbTypeEnum.Invalid),
        };

        /// <summary>
        /// Описание USB-продукта: VID, его PID, тип и подтип устройства.
        /// </summary>
        public class UsbDescriptor
        {
            /// <param name="vid">код производителя</param>
            /// <param name="pids">коды продукта</param>
            /// <param name="type">тип устройства (DevTypeEnum)</param>
            /// <param name="subType">подтип устройства (DevSubTypeEnum)</param>
            /// <param name="reserved">во всех описаниях 0; не читается</param>
            /// <param name="name">название продукта; не читается</param>
            /// <param name="usbType">тип USB-устройства</param>
            public UsbDescriptor(int vid, int[] pids, int type, int subType, int reserved, string name, UsbTypeEnum usbType)
            {
                Vid = vid;
                PiDs = pids;
                Type = type;
                SubType = subType;
                UsbType = usbType;
            }

            public int Vid { get; }

            public int[] PiDs { get; }

            public int Type { get; }

            public int SubType { get; }

            public UsbTypeEnum UsbType { get; }
        }
    }
}
