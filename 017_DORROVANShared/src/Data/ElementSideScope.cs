using System;

namespace DORROVAN.Shared.Data;

/// <summary>
/// Addresses one side of an element. <c>Shared()</c> addresses the shared base
/// element; <c>Face(n)</c> addresses the physical face with index n.
/// </summary>
[Serializable]
public struct ElementSideScope : IEquatable<ElementSideScope>
{
    /// <summary>
    /// When IsShared is true, FaceIndex is ignored by equality and hashing.
    /// </summary>
    public bool IsShared;
    public int FaceIndex;

    public static ElementSideScope Shared() => new() { IsShared = true };
    public static ElementSideScope Face(int faceIndex) => new() { IsShared = false, FaceIndex = faceIndex };

    /// <summary>
    /// Two shared scopes are equal whatever their FaceIndex, e.g. Shared() equals a shared scope
    /// with FaceIndex 5.
    /// </summary>
    public bool Equals(ElementSideScope other)
        => IsShared == other.IsShared && (IsShared || FaceIndex == other.FaceIndex);

    public override bool Equals(object obj) => obj is ElementSideScope s && Equals(s);
    /// <summary>
    /// The shared hash is -1, so Face(-1) shares a hash bucket with Shared() but is still not equal
    /// to it.
    /// </summary>
    public override int GetHashCode() => IsShared ? -1 : FaceIndex;
    public static bool operator ==(ElementSideScope a, ElementSideScope b) => a.Equals(b);
    public static bool operator !=(ElementSideScope a, ElementSideScope b) => !a.Equals(b);
}
