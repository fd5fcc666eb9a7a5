/*
 * Processing state of an account transaction; Offen is value 0 and thus the default.
 */
namespace Gewerbe.Core.Bank;

/// <summary>Stand eines Kontoumsatzes.</summary>
public enum UmsatzStatus
{
    Offen,
    Zugeordnet,
    Ignoriert,
}
