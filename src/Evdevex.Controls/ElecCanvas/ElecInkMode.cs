namespace Evdevex.Controls;

/// <summary>
/// 画布模式：移动(可拖动缩放)、批注、擦除
/// </summary>
public enum ElecInkMode
{
    None = 0,
    Ink = 1,
    Erase = 2
}
