namespace MoistureLinkNeo;

// ============================================================================================
// 仪器串口协议（19200 8N1）—— 帧格式与寄存器表
//
// 帧：EA 7A | 命令 | 地址低 地址高 | 字数 | 数据（每字 2 字节，低字节在前）| 校验低 校验高
//     校验 = CRC-16/MODBUS（初值 0xFFFF，多项式 0xA001 反射），覆盖校验前的全部字节，低字节在前。
//     32 位数值占两个相邻字，低字在前（即 4 字节小端）。
//
// 上位机 → 仪器                                   仪器 → 上位机
//   0x10 读：EA 7A 10 aL aH n CRC (8 字节)          0x10 读应答：EA 7A 10 aL aH n 数据(2n) CRC (6+2n+2)
//   0x30 写：EA 7A 30 aL aH n 数据(2n) CRC          0x30 写确认：EA 7A 30 aL aH n CRC (8 字节)
//   0x2A 动作：EA 7A 2A act 00 00 CRC (8 字节)      0x2A 动作确认：原帧回送 (8 字节)
//        act 0x10 开始测定 / 0x11 去皮清零 / 0x12 停止测定
//   0x40 历史：EA 7A 40 iL iH 00 CRC (8 字节)       0x40 历史应答：EA 7A 40 iL iH 00 记录(L) CRC (6+L+2)
//        i = 记录序号，0 为最新；L 为偶数 28..48（无长度字节，按校验定长），本机记录 L = 32。
//
// 状态块（地址 0 起 50 字，DeviceStatus.Parse）
//    0 运行状态 0 待机 / 1 测定中 / 2 暂停 / 3 完成      1 加热中 0/1
//    2 当前温度 ×10                                      3 实时目标温度 ×10（分步模式为当前段温度）
//    4 当前段 1..10（非分步为 0）                        5 运行时间 s
//    6-7 含水率 ×1000（有符号 32 位）                    8-9 起始重量 ×0.0001 g（32 位）
//   10-11 终止重量 ×0.0001 g（32 位）                   12-13 当前重量原始值 ×0.0001 g（32 位，绝对值）
//   14 样品状态 0 无 / 1 就绪 / 2 重量不足               15 提示 0 无 / 1 重量不足 / 2 超温
//   16 重量符号位（1 = 负）                              17 报告号（样品编号）
//   21 终止方式 0 定时 / 1 手动 / 2 失重率               22 加热方式 0 快速 / 1 标准 / 2 柔和 / 3 分步
//   23 目标温度 ×10                                      26 定时时间 s
//   其余字保留为 0。
//
// 参数区
//   50 仪器屏比率口径 0..5      51 仪器屏重量口径 0..2
//   66 校准步骤 0 空闲 / 1 零点 / 2 a 点 / 3 b 点 / 4 完成（写 1 开始，写 步骤+1 确认，写 0 退出）
//   67 校准延时 %（每步由 0 升到 100）
//   68-69 零点内码（32 位）  70-71 a 点内码（32 位）  72 a 点砝码 g  73-74 b 点内码（32 位）  75 b 点砝码 g
//   79 零点限 0..4   80 量程 ×10 g   81 保留   82 分辨率 0..7   83 滤波   84 保留
//   85-89 保留       90 失重率：秒值（LOSS_RATE_SECS 之一）；写入 0..8 时按档位序号解释
//  190-197 保留     198 (0xC6) 仪器用户 0..24
//  700 + 10·g 分步第 g 组（g = 0..9，5 字）：
//        [启用 0/1, 温度 ×10, 结束判定 0..2, 失重时间档位（STAGE_LOSS_SECS 序号）, 数值 ×10]
//        结束判定 0 按时间：数值 = 分钟；1 按失重率：STAGE_LOSS_SECS[档位] 秒内失重 < 1 mg 结束，
//        数值 = 该段最长分钟；2 按含水率：含水率达到 数值 % 结束。
//
// 历史记录（L = 32 字节，HistoryRecord.Parse）
//    0 报告号   1 加热方式   2 设定温度 ×10   3 运行时间 s   4-5 含水率 ×1000（有符号 32 位）
//    6-7 起始重量 ×0.0001 g   8-9 终止重量 ×0.0001 g   10 年 11 月 12 日 13 时 14 分 15 秒
//    全 0 记录为空位。
// ============================================================================================

/// <summary>仪器协议：请求帧构造、应答校验与取字。</summary>
public static class Protocol
{
    /// <summary>失重率档位对应的秒值（界面 RateTexts 的九档）。</summary>
    public static readonly int[] LOSS_RATE_SECS = { 10, 20, 40, 50, 60, 90, 120, 140, 160 };

    /// <summary>分步加热各段失重时间档位对应的秒值（与失重率同九档）。</summary>
    public static readonly int[] STAGE_LOSS_SECS = LOSS_RATE_SECS;

    /// <summary>地址 90 写入档位序号（true）还是秒值（false）。本机写秒值。</summary>
    public const bool ADDR90_WRITE_INDEX = false;

    const byte H0 = 0xEA, H1 = 0x7A;

    /// <summary>读 count 个字：EA 7A 10 aL aH n CRC。</summary>
    public static byte[] BuildQuery(int addr, int count) =>
        Seal(new byte[] { H0, H1, 0x10, (byte)(addr & 0xFF), (byte)(addr >> 8), (byte)count, 0, 0 });

    /// <summary>写若干字：EA 7A 30 aL aH n 数据 CRC。</summary>
    public static byte[] BuildWrite(int addr, int[] words)
    {
        var f = new byte[6 + words.Length * 2 + 2];
        f[0] = H0; f[1] = H1; f[2] = 0x30; f[3] = (byte)(addr & 0xFF); f[4] = (byte)(addr >> 8); f[5] = (byte)words.Length;
        for (int k = 0; k < words.Length; k++) { f[6 + k * 2] = (byte)(words[k] & 0xFF); f[7 + k * 2] = (byte)((words[k] >> 8) & 0xFF); }
        return Seal(f);
    }

    /// <summary>动作帧：EA 7A 2A act 00 00 CRC。</summary>
    public static byte[] BuildAction(byte act) => Seal(new byte[] { H0, H1, 0x2A, act, 0, 0, 0, 0 });

    /// <summary>读第 index 条历史记录（0 为最新）：EA 7A 40 iL iH 00 CRC。</summary>
    public static byte[] BuildHistory(int index) =>
        Seal(new byte[] { H0, H1, 0x40, (byte)(index & 0xFF), (byte)(index >> 8), 0, 0, 0 });

    /// <summary>自 byteOffset 起取一个小端字（0..65535）。</summary>
    public static int GetWord(byte[] b, int byteOffset) => b[byteOffset] | (b[byteOffset + 1] << 8);

    /// <summary>前 len 字节是一条帧头正确、校验正确的帧。</summary>
    public static bool ValidateResponse(byte[] frame, int len)
    {
        if (frame == null || len < 8 || frame.Length < len) return false;
        if (frame[0] != H0 || frame[1] != H1) return false;
        int crc = Crc16(frame, len - 2);
        return frame[len - 2] == (crc & 0xFF) && frame[len - 1] == (crc >> 8);
    }

    /// <summary>CRC-16/MODBUS over the first n bytes.</summary>
    static int Crc16(byte[] b, int n)
    {
        int crc = 0xFFFF;
        for (int i = 0; i < n; i++)
        {
            crc ^= b[i];
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
        }
        return crc;
    }

    /// <summary>Writes the check bytes into the last two bytes of f.</summary>
    static byte[] Seal(byte[] f)
    {
        int crc = Crc16(f, f.Length - 2);
        f[f.Length - 2] = (byte)(crc & 0xFF); f[f.Length - 1] = (byte)(crc >> 8);
        return f;
    }
}

/// <summary>加热方式序号（状态字 22 与界面下拉框同序）。</summary>
public static class DeviceClient
{
    public enum HeatMode { Fast, Standard, Gentle, Step }
}
