using System.Reflection;

namespace OneImage;

/// <summary>Identity of the imaging library.</summary>
public static class Library
{
    /// <summary>The assembly's <see cref="AssemblyName.Name"/>.</summary>
    public static string Name { get; } = typeof(Library).Assembly.GetName().Name ?? string.Empty;
}
