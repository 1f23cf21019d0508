/*
 * Declares SharedProjects' nested limit kinds, Storage and Shots, as an enum.
 */
namespace TormeTec.Core;

public sealed partial class SharedProjects
{
    public enum LimitKind { Storage, Shots }
}
