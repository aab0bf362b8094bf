/*
 * Holds the single ProtProd_FHO5000 instance that protocol methods are invoked on, along with the
 * wavelengths that wavelength checks accept.
 */
using System;
using System.Collections.Generic;

namespace GLib.Device
{
    /// <summary>
    /// FHO5000协议
    /// </summary>
    public partial class ProtProd_FHO5000 : IProtProd_OTDR
    {
        /// <summary>
        /// 单例
        /// </summary>
        private static ProtProd_FHO5000 instance;

        /// <summary>
        /// 用于识别设备的方法
        /// </summary>
        public Func<List<byte>, bool> IdentifyMethod { get; set; }

        /// <summary>
        /// FHO5000支持的波长数组
        /// </summary>
        public int[] OPMWavelengthArr { get; } = { 850, 1300, 1310, 1490, 1550, 1625, 1650 };

        /// <summary>
        /// Private so that GetInstance is the only way to obtain an instance.
        /// </summary>
        private ProtProd_FHO5000() { }

        /// <summary>
        /// 获取协议单例
        /// </summary>
        /// <returns></returns>
        public static ProtProd_FHO5000 GetInstance()
        {
            // The first call creates the instance, and every later call returns that same object.
            return instance ?? (instance = new ProtProd_FHO5000());
        }
    }
}
