/*
 * One-byte tag for a value's kind: none, four scalar kinds, array or object.
 */
using System.IO.Compression;
using System.Security;
using System.Text.Json;
using ModPackInstaller.Services;

namespace ModPackInstaller.Generation;

internal enum ModmenuValueKind : byte
{
    None = 0,
    Boolean = 1,
    Integer = 2,
    Number = 3,
    String = 4,
    Array = 5,
    Object = 6,
}
