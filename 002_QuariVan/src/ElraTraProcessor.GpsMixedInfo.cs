/*
 * Decodes one combined GPS and vehicle-diagnostics report into a dynamic ExpandoObject and stores
 * it on dest.ContentObject. The raw bytes come from dest.Content, which must hold at least 48
 * bytes; with fewer, an index or a BlockCopy throws. Each field is read at a fixed offset, then
 * scaled. Readings outside their accepted range become null, except relative throttle position,
 * which falls back to 0. Date, coordinate and compass-word decoding go through Helper, and the
 * local time is converted to UTC with the CHINA_TIMEZONE constant.
 */
using NLog;
using System;
using System.Dynamic;
using System.Text.RegularExpressions;

namespace QuariVan
{
    public partial class ElraTraProcessor : TMProcessor
    {
        static void processReportGPSMixedInfo(byte[] data, ElraTraProcessedData dest)
        {
            var r = new Regex("[^\\d]");

            dynamic contentObject = new ExpandoObject();

            byte[] d = dest.Content;

            contentObject.DataType = d[0]; // 数据类型

            byte[] byJourneyIdInt = new byte[2];
            // The journey ID arrives high byte first. Reversing it lets BitConverter read it on a
            // little-endian host, so bytes 0x01 0x02 give 258.
            Buffer.BlockCopy(d, 1, byJourneyIdInt, 0, 2);
            Array.Reverse(byJourneyIdInt);
            contentObject.JourneyIdInt = BitConverter.ToInt16(byJourneyIdInt, 0); // 行程ID

            byte[] byChinaDateTimeInt = new byte[6];
            Buffer.BlockCopy(d, 3, byChinaDateTimeInt, 0, 6);
            contentObject.ChinaDateTimeObject = Helper.getDateTimeObject(byChinaDateTimeInt); // 中国时区时间
            // The UTC time is derived from the decoded China-time object, so both fields describe
            // the same instant.
            contentObject.UtcDateTimeObject = Helper.ConvertLocalToUtc(contentObject.ChinaDateTimeObject, CHINA_TIMEZONE); // UTC时间

            byte[] byLatitudeDec = new byte[4];
            Buffer.BlockCopy(d, 9, byLatitudeDec, 0, 4);
            contentObject.LatitudeDec = Helper.getLatitude(byLatitudeDec); // 纬度

            byte[] byLongitudeDec = new byte[5];
            Buffer.BlockCopy(d, 13, byLongitudeDec, 0, 5);
            contentObject.LongitudeDec = Helper.getLongitude(byLongitudeDec); // 经度

            byte byBearing = d[17];
            contentObject.Bearing = byBearing; // 方向角度值

            byte bySpeed = d[18];
            contentObject.Speed = bySpeed; // 速度

            // The raw byte counts in steps of two degrees, so a raw 45 gives 90.
            int intDirection = d[19] * 2;
            contentObject.Direction = intDirection; // 方向值
            contentObject.DirectionWord = Helper.degreeToDirection(contentObject.Direction); // 方向值-文字

            byte byGpsSatelliteQuantity = d[20];
            contentObject.GpsSatelliteQuantity = byGpsSatelliteQuantity; // GPS卫星数量

            byte byGsmSignal = d[21];
            contentObject.GsmSignal = byGsmSignal; // 信号强度

            byte[] byMileage = new byte[4];
            Buffer.BlockCopy(d, 22, byMileage, 0, 4);
            // Mileage is read without reversal, in host byte order. Zero and negative values are
            // stored as null rather than as a reading.
            int mileage = BitConverter.ToInt32(byMileage, 0);
            if (mileage > 0)
            {
                contentObject.Mileage = mileage; // 里程数
            }
            else
            {
                contentObject.Mileage = null; // 里程数
            }

            byte[] byDeviceStatus = new byte[4];
            Buffer.BlockCopy(d, 23, byDeviceStatus, 0, 4);
            contentObject.DeviceStatus = byDeviceStatus; // 设备状态集合

            byte byCalculatedLoad = d[27];
            // Integer arithmetic maps 0..255 to 0..100 and truncates, so a raw 128 gives 12800/255
            // = 50.
            contentObject.CalculatedLoad = byCalculatedLoad * 100 / 255; // 计算的实际负荷

            // The byte carries a +40 offset, so a raw 130 gives 90. Readings below zero after the
            // offset are stored as null.
            int intCoolantTemperature = d[28] - 40;
            if (intCoolantTemperature >= 0)
            {
                contentObject.CoolantTemperature = intCoolantTemperature; // 冷却液温度 摄氏度
            }
            else
            {
                contentObject.CoolantTemperature = null; // 冷却液温度 摄氏度
            }

            byte[] byEngineSpeed = new byte[2];
            Buffer.BlockCopy(d, 29, byEngineSpeed, 0, 2);
            // The two bytes form a big-endian word in quarter units, so 0x1F 0x40 (8000) gives
            // 2000.
            contentObject.EngineSpeed = (byEngineSpeed[0] * 256 + byEngineSpeed[1]) / 4; // 发动机速度

            byte byObdVehicleSpeed = d[31];
            contentObject.ObdVehicleSpeed = byObdVehicleSpeed; // 车辆速度

            // The byte carries a +64 offset, and results below zero become null.
            int intIgnitionAdvanceAngle = d[32] - 64;
            if (intIgnitionAdvanceAngle >= 0)
            {
                contentObject.IgnitionAdvanceAngle = intIgnitionAdvanceAngle; //点火提前角 摄氏度
            }
            else
            {
                contentObject.IgnitionAdvanceAngle = null; // 点火提前角 摄氏度
            }

            byte byManifoldAbsolutePressure = d[33];
            contentObject.ManifoldAbsolutePressure = byManifoldAbsolutePressure; // 进气歧管绝对压力 千帕

            byte byControlModuleVoltage = d[34];
            contentObject.ControlModuleVoltage = byControlModuleVoltage / 10; // 控制模块电压 伏

            int intInletTemperature = d[35] - 40;
            // Only 0 to 200 after the −40 offset is kept; anything else becomes null.
            if (intInletTemperature >= 0 && intInletTemperature <= 200)
            {
                contentObject.InletTemperature = intInletTemperature; // 进气温度 摄氏度
            }
            else
            {
                contentObject.InletTemperature = null; // 进气温度 摄氏度
            }

            byte[] byAirMassFlow = new byte[2];
            Buffer.BlockCopy(d, 36, byAirMassFlow, 0, 2);
            double v = (byAirMassFlow[0] * 256 + byAirMassFlow[1]) / 1000;
            // Only values strictly between 0 and 65 are kept, so 0 itself becomes null.
            if (v > 0 && v < 65)
            {
                contentObject.AirMassFlow = v; // 空气质量流量率 每升每秒克数
            }
            else
            {
                contentObject.AirMassFlow = null; // 空气质量流量率 每升每秒克数
            }

            byte byThrottlePosition = d[38];
            double resultValuePercentage = byThrottlePosition * 100 / 255;
            // Out-of-range values are stored as 0 here, while the absolute throttle position below
            // uses null.
            if (resultValuePercentage < 0 || resultValuePercentage > 100)
            {
                contentObject.ThrottlePosition = 0; // 节气门相关位置 百分比
            }
            else
            {
                contentObject.ThrottlePosition = resultValuePercentage; // 节气门相关位置 百分比
            }

            byte byLongTermFuelCorrection = d[39];
            // 128 is the zero point, so a raw 192 gives 64*100/128 = 50, and a raw 0 gives −100.
            contentObject.LongTermFuelCorrection = (byLongTermFuelCorrection - 128) * 100 / 128; // 长期燃料修正

            byte[] byAirFuelRatioCoefficient = new byte[2];
            Buffer.BlockCopy(d, 40, byAirFuelRatioCoefficient, 0, 2);
            // The big-endian word is scaled by 0.0000305, so 32768 gives about 0.99944.
            contentObject.AirFuelRatioCoefficient = (byAirFuelRatioCoefficient[0] * 256 + byAirFuelRatioCoefficient[1]) * 0.0000305;// 空燃比系数

            double throttleAbsolutePositionCalculate = d[42] * 100 / 255;
            if (throttleAbsolutePositionCalculate < 0 || throttleAbsolutePositionCalculate > 100)
            {
                contentObject.ThrottleAbsolutePosition = null; // 节气门绝对位置 每百分比
            }
            else
            {
                contentObject.ThrottleAbsolutePosition = throttleAbsolutePositionCalculate; // 节气门绝对位置 每百分比
            }

            byte byFuelPressure = d[43];
            contentObject.FuelPressure = null; // 燃油压力 千帕 // 该数据未找到有价值的参数

            byte[] byInstantFuelConsumption = new byte[2];
            Buffer.BlockCopy(d, 44, byInstantFuelConsumption, 0, 2);
            // These bytes arrive low byte first, so reversing them before the high*256+low sum
            // makes 0x10 0x00 decode to 16 * 0.1 = 1.6.
            Array.Reverse(byInstantFuelConsumption);
            contentObject.InstantFuelConsumption = (byInstantFuelConsumption[0] * 256 + byInstantFuelConsumption[1]) * 0.1; //  瞬时油耗

            byte[] byRemainingFuel = new byte[2];
            Buffer.BlockCopy(d, 46, byRemainingFuel, 0, 2);
            // The top bit of the first byte selects the unit. When it is set, the remaining 15
            // bits are tenths of a percent; when clear, the 16 bits are tenths of a liter. The
            // other unit is then null.
            if ((byRemainingFuel[0] & 0x80) == 0x80) {
                // The flag bit is removed before scaling, so 0x83 0xE8 gives 1000 * 0.1 = 100.0
                // percent.
                double fuelPercentage = ((byRemainingFuel[0] - 0x80) * 256 + byRemainingFuel[1]) * 0.1;
                if (fuelPercentage < 0 || fuelPercentage > 100)
                {
                    contentObject.RemainingFuelPercentage = null; // 剩余燃油百分比
                }
                else
                {
                    contentObject.RemainingFuelPercentage = fuelPercentage; // 剩余燃油百分比
                }
                contentObject.RemainingFuelLiters = null; // 剩余燃油升数
            }
            else
            {
                contentObject.RemainingFuelPercentage = null; // 剩余燃油百分比
                // With the flag clear, 0x01 0xF4 gives 500 * 0.1 = 50.0 liters.
                double fuelLiters = (byRemainingFuel[0] * 256 + byRemainingFuel[1]) * 0.1;
                if (fuelLiters >= 0 && fuelLiters <= 50000)
                {
                    contentObject.RemainingFuelLiters = fuelLiters; // 剩余燃油升数
                }
                else
                {
                    contentObject.RemainingFuelLiters = null; // 剩余燃油升数
                }
            }

            byte bySerialNumber = d[47];
            contentObject.SerialNumber = bySerialNumber; // 序列号

            // Any object already on dest is replaced, so downstream readers see only the fields
            // decoded here.
            dest.ContentObject = contentObject; // 最后覆盖内容
            return;
        }
    }
}
