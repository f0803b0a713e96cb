/*
 * Translates between S7 CPU model names such as "S7-1200" and the S7.Net CpuType enum, using two
 * dictionaries, one for each direction, that must hold the same five pairs. DeviceList repeats the
 * same five names in the same order. Both lookup methods throw ArgumentException for an unmapped
 * input rather than returning a default.
 */
using System;
using System.Collections.Generic;
using S7.Net;

namespace Connection.S7
{
    public static class DeviceCpuMapping
    {
        //设备名称和型号对应的字典
        private static readonly Dictionary<string, CpuType> _deviceToCpuTypeMap = new()
        {
            {"S7-1500",CpuType.S71500},
            {"S7-1200",CpuType.S71200},
            {"S7-400",CpuType.S7400},
            {"S7-300",CpuType.S7300},
            {"S7-200", CpuType.S7200 }
        };

        //设备型号和设备名称对应的字典
        private static readonly Dictionary<CpuType, string> _cpuTypeToDeviceMap = new()
        {
            {CpuType.S71500,"S7-1500" },
            {CpuType.S71200,"S7-1200" },
            {CpuType.S7400,"S7-400" },
            {CpuType.S7300,"S7-300" },
            {CpuType.S7200,"S7-200" }
        };


        /// <summary>
        /// A new array is built on each read, so a caller that edits it never changes later
        /// results; adding a model means updating this list and both dictionaries together.
        /// </summary>
        public static string[] DeviceList => new[] {
            "S7-1500",
            "S7-1200",
            "S7-400",
            "S7-300",
            "S7-200"
        };

        /// <summary>
        /// 根据设备名称获取CPU类型
        /// </summary>
        /// <exception cref="ArgumentException"></exception>
        public static CpuType GetCpuTypeFromDeviceName(string deviceName)
        {
            // Matching uses the default case-sensitive string comparer, so "s7-1200" fails and
            // reaches the throw; a null name makes TryGetValue throw ArgumentNullException
            // instead.
            if (_deviceToCpuTypeMap.TryGetValue(deviceName, out CpuType cpuType))
            {
                return cpuType;
            }

            throw new ArgumentException($"Invalid device name: {deviceName}");
        }

        /// <summary>
        /// 根据设备类型获取设备名称
        /// </summary>
        /// <exception cref="ArgumentException"></exception>
        public static string GetDeviceNameFromCpuType(CpuType cpuType)
        {
            if (_cpuTypeToDeviceMap.TryGetValue(cpuType, out string? deviceName))
            {
                return deviceName;
            }

            // Reached for any CpuType value other than the five mapped ones.
            throw new ArgumentException($"Invalid CPU type: {cpuType}");
        }
    }
}
