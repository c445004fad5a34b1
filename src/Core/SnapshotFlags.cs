namespace JallaVo.Core;

/// <summary>截图（快照）模式的开关：Busy 为 true 时，页面的快照入口走正式的「开始」路径，拍下忙碌态。</summary>
internal static class SnapshotFlags
{
    public static bool Busy { get; set; }
}
