/*
 * Immutable record of a mounted volume's root, label and identity.
 */
namespace ZenlaLor.Core;

public sealed record UsbVolume(string Root, string Label, string Identity);
