/*
 * Decodes one stored test record from its raw bytes. Words 0–3 and the 32-bit pairs from word 4 on
 * are scaled the same way as the live status block. Solids is derived from moisture, and words
 * 10–15 become a date-time text only when the date parts pass a range check.
 */
namespace MoistureLinkNeo;

/// <summary>一条历史记录（0x40 应答的数据区）；布局见 Protocol.cs 顶部。全 0 记录为空位。</summary>
public sealed class HistoryRecord
{
    public int Index, ReportNo, RunSeconds, HeatMode;
    public double Moisture, Solid, StartWeight, EndWeight, SetTemp;
    public string DateTimeText = "";

    /// <summary>data 为记录字节（28..48），index 为应答帧中的记录序号。</summary>
    public static HistoryRecord Parse(byte[] data, int index)
    {
        // A word is read only when both of its bytes exist. A 19-byte buffer yields words 0–8, and
        // word 9 reads as 0.
        int W(int a) => a * 2 + 1 < data.Length ? Protocol.GetWord(data, a * 2) : 0;
        int I(int a) => W(a) | (W(a + 1) << 16);
        var r = new HistoryRecord
        {
            Index = index,
            ReportNo = W(0),
            HeatMode = W(1),
            SetTemp = W(2) / 10.0,
            RunSeconds = W(3),
            Moisture = I(4) / 1000.0,
            StartWeight = I(6) / 10000.0,
            EndWeight = I(8) / 10000.0,
        };
        // 含固率 = 100 − 含水率（仅 0..100 内），与实时曲线同口径
        r.Solid = r.Moisture >= 0 && r.Moisture <= 100 ? 100 - r.Moisture : 0;
        int y = W(10), mo = W(11), d = W(12);
        // A month of 13 or a day of 0 leaves DateTimeText empty. The hour, minute and second words
        // are not range-checked.
        if (y > 0 && mo >= 1 && mo <= 12 && d >= 1 && d <= 31)
            r.DateTimeText = $"{y:D4}-{mo:D2}-{d:D2} {W(13):D2}:{W(14):D2}:{W(15):D2}";
        return r;
    }
}
