/*
 * A single-method contract: implementers act when CancelFromOutside is called.
 */
namespace TormeTec.App;

internal interface IOutsideCancel
{
    void CancelFromOutside();
}
