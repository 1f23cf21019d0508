/*
 * Lists eight kinds of item, from arrow and text to pencil.
 */
namespace TormeTec.Core;

public enum ItemKind
{
    Arrow,
    Text,
    Box,
    Redaction,
    Spotlight,
    Magnifier,
    Highlight,
    Pencil,
}
