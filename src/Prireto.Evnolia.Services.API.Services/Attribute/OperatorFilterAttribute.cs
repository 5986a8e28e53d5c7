/*
 * Marks a class or method with the operator names it applies to, kept as given in
 * AllowedOperators.
 */
namespace Prireto.Evnolia.Services.API.Services.Attribute;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class OperatorFilterAttribute : System.Attribute
{
    public OperatorFilterAttribute(params string[] allowedOperators)
    {
        AllowedOperators = allowedOperators;
    }

    public string[] AllowedOperators { get; }
}
