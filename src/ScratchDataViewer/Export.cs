/*
 * Declares a delegate type taking an export width and height.
 */
namespace ScratchDataViewer
{
    public delegate void ExportParametersUpdatedHandler(int Width, int Height);
}
