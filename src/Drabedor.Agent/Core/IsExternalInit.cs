namespace System.Runtime.CompilerServices;

/// <summary>net48'de record ve init için derleyicinin aradığı tür.</summary>
internal static class IsExternalInit;
