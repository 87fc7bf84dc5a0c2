using System;

/// <summary>
/// Assembly Product Full Name Attribute class.
/// </summary>
[AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
public class AssemblyProductFullName : Attribute
{
    /// <summary>
    /// Gets or sets the product full name attribute.
    /// </summary>
    public string ProductFullName { get; set; }

    /// <summary>
    /// Assembly Product Full Name Constructor.
    /// </summary>
    /// <param name="name">Product Full Name.</param>
    public AssemblyProductFullName(string name)
    {
        // The product name is read once at startup by the taskbar context, to query the update and
        // release-notes services.
        this.ProductFullName = name;
    }
}
