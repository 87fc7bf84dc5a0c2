/// <summary>
/// Assembly-level attribute that carries one product name string, set through its constructor.
/// </summary>
[System.AttributeUsage(System.AttributeTargets.Assembly)]
public class AssemblyProductFullName : System.Attribute
{
    public string ProductFullName
    {
        get;
        set;
    }

    public AssemblyProductFullName(string name)
    {
        ProductFullName = name;
    }
}
