namespace MoistureLinkNeo
{
    public static partial class Lang
    {
        // 阶段加热与方法编辑对话框的文字
        static void AddDialogTexts()
        {
        }
    }
}
