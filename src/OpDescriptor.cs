/*
 * Names an operation and its parameters and checks that each value is a long, double, bool or
 * string. The check runs at construction, or for the factory form on the first read of Parameters,
 * after which the result is kept.
 */
using System.Text;

namespace OneImage;

/// <summary>A named op parameter.</summary>
public readonly record struct OpParameter(string Name, object Value);

public sealed class OpDescriptor
{
    private readonly Func<OpParameter[]>? _factory;
    private OpParameter[]? _parameters;

    internal OpDescriptor(string name, params OpParameter[] parameters)
    {
        Name = name;
        _parameters = Check(name, parameters);
    }

    internal OpDescriptor(string name, Func<OpParameter[]> parameters)
    {
        Name = name;
        _factory = parameters;
    }

    public string Name { get; }
    public IReadOnlyList<OpParameter> Parameters => _parameters ??= Check(Name, _factory!());

    private static OpParameter[] Check(string name, OpParameter[] parameters)
    {
        foreach (var parameter in parameters)
        {
            // An int value is rejected here, and crop passes its coordinates as long.
            if (parameter.Value is not long and not double and not bool and not string)
                throw new ArgumentException(
                    $"Parameter '{parameter.Name}' of op '{name}' must be long, double, bool or string.",
                    nameof(parameters));
        }

        return parameters;
    }

    public override string ToString()
    {
        // Formats as name(a=1, b=2.5) using the invariant culture, so doubles print with a dot.
        var builder = new StringBuilder(Name).Append('(');
        for (var i = 0; i < Parameters.Count; i++)
        {
            if (i > 0)
                builder.Append(", ");
            builder.Append(Parameters[i].Name).Append('=')
                .Append(Convert.ToString(Parameters[i].Value, System.Globalization.CultureInfo.InvariantCulture));
        }

        return builder.Append(')').ToString();
    }
}
