/*
 * Declares the two archive copy kinds as a plain enum.
 */
namespace Gewerbe.Core.Protokoll;

public enum ArchivArt { Original, Lesekopie }
