/*
 * Turns the word block of a status reply into typed fields. Parse reads 16-bit words by index,
 * joins adjacent pairs into 32-bit values with the lower index as the low half, and scales them
 * into temperatures, times, weights and percentages.
 */
namespace MoistureLinkNeo;

/// <summary>仪器状态块（地址 0 起 50 字）解析结果；寄存器表见 Protocol.cs 顶部。</summary>
public sealed class DeviceStatus
{
    public bool Running, Paused, Done, Heating;
    public double CurTemp, LiveTarget, TargetTemp;
    public int HeatMode, CurStage, StopMode, TargetTimeSec, RunSeconds;
    public double Moisture, StartWeight, EndWeight, CurWeight;
    /// <summary>addr12 原始值（×0.0001 g，不含符号）与 addr16 符号位。</summary>
    public int CurWeightRaw, WeightSignBit;
    public bool WeightNegative;
    public int SampleReady, Hint, ReportNo;

    /// <summary>data 为应答数据区，count 为字数；块外的字按 0 读。</summary>
    public static DeviceStatus Parse(byte[] data, int count)
    {
        // Words past count or past the buffer end read as 0. With count 50 but a 40-byte buffer, n
        // is 20, so TargetTimeSec (word 26) comes out 0.
        int n = Math.Min(count, data.Length / 2);
        int W(int a) => a < n ? Protocol.GetWord(data, a * 2) : 0;
        int I(int a) => W(a) | (W(a + 1) << 16);
        int state = W(0);
        // Only the current temperature is cast to short, so a word of 0xFFF6 reads as -10 and
        // gives -1.0 ℃. A state word outside 1..3 leaves Running, Paused and Done all false.
        var s = new DeviceStatus
        {
            Running = state == 1, Paused = state == 2, Done = state == 3,
            Heating = W(1) != 0,
            CurTemp = (short)W(2) / 10.0,
            LiveTarget = W(3) / 10.0,
            CurStage = W(4),
            RunSeconds = W(5),
            Moisture = I(6) / 1000.0,
            StartWeight = I(8) / 10000.0,
            EndWeight = I(10) / 10000.0,
            CurWeightRaw = I(12),
            SampleReady = W(14),
            Hint = W(15),
            WeightSignBit = W(16),
            ReportNo = W(17),
            StopMode = W(21),
            HeatMode = W(22),
            TargetTemp = W(23) / 10.0,
            TargetTimeSec = W(26),
        };
        s.WeightNegative = s.WeightSignBit != 0;
        // Example: raw 123456 with sign word 1 gives -12.3456 g; with sign word 0 it gives 12.3456
        // g.
        s.CurWeight = (s.WeightNegative ? -s.CurWeightRaw : s.CurWeightRaw) / 10000.0;
        return s;
    }
}
