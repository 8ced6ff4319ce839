// Stand-in for Unity.Collections' Allocator (Unity package, not available here).
namespace Unity.Collections;

public enum Allocator { Temp = 2 }
