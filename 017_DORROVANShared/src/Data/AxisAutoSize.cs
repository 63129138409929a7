namespace DORROVAN.Shared.Data;

public enum AxisAutoSize
{
    Off,
    Fit,
    Grow,
    Shrink,
}
