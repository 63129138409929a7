using DORROVAN.Shared.Project;

namespace DORROVAN.Shared.Services
{
    /// <summary>Semantic class of thumbnail decode work for priority / logging purposes.</summary>
    public enum ThumbnailBatchKind { Other, Front, Back }

    /// <summary>Command for the quiet-phase toast.</summary>
    public enum QuietToastCommand { None, ArmGrace, Disarm, Dismiss }
}
