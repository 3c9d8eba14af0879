namespace MoistureLinkNeo;

/// <summary>
/// PDF 报告的数据：ExportReportPdf（MainForm.9.cs）填写，PdfReport.Generate 读取。
/// </summary>
public class PdfReportData
{
    public DateTime ReportTime;
    public string Operator;
    public string SampleNo;
    public string Device;
    public double StartWeight, EndWeight;          // g
    public double Moisture, Solid;                 // %
    public int RunSeconds;
    public double TargetTemp;                      // ℃
    public bool StageHeat;                         // 阶段加热（热模式 3）
    public string StageTempText;                   // 阶段摘要，仅阶段加热时
    public string HeatMode, StopMode, StopParam;   // 已按界面语言成文
    public byte[] ChartPng;                        // 曲线图 PNG，可为 null
    public List<ReportRow> Rows;                   // 抽稀后的表格行
    public int TotalPoints;                        // 全部采样点数
}
