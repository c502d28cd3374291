/*
 * Converts LINQ expression trees to and from JSON objects whose "$type" key holds an
 * ExpressionType name. ToJson walks a tree recursively and writes type names (full name plus
 * assembly simple name) for members, constants, arrays and generic method arguments. FromJson
 * rebuilds the tree from those objects. Where a node has no type name, FromJson infers one lazily:
 * binary operands get a callback that detects the sibling's type, method arguments look for a
 * property among them, and constants finally guess from their text. Type names are matched against
 * assemblies already loaded; property types may also come from an ITypeResolver.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json.Nodes;
using static TelreRex.Enterprise.Expressions.Helper;

namespace TelreRex.Enterprise.Expressions;

public class ExpressionsSerializer
{
    /// <summary>
    /// These keys are shared by the writing and the reading side, so renaming one changes the JSON
    /// format in both directions and stored documents would no longer read.
    /// </summary>
    internal const string Discriminator = "$type";
    internal const string Operand = "operand";
    internal const string Left = "left";
    internal const string Right = "right";
    internal const string Elements = "elements";
    internal const string Name = "name";
    internal const string Type = "type";
    internal const string Value = "value";
    internal const string DeclaringType = "declaringType";
    internal const string TypeArgs = "typeArgs";
    internal const string Instance = "instance";
    internal const string Args = "args";

    /// <summary>
    /// Consulted only when a property node carries no type name of its own.
    /// </summary>
    private readonly ITypeResolver _typeResolver;

    public ExpressionsSerializer(ITypeResolver typeResolver)
    {
        // A null resolver is replaced by a stub that answers null, so TryDetectPropertyType can
        // call it without a null check.
        _typeResolver = typeResolver ?? new TypeResolverStub();
    }

    /// <summary>
    /// With no resolver, every property node must carry its own type name or reading fails. The
    /// root hint is null because a root node has no sibling to take a type from.
    /// </summary>
    public static Expression FromJson(JsonObject jsonNode) => new ExpressionsSerializer(null)
        .FromJson(jsonNode, () => null);

    public static Expression FromJson(JsonObject jsonNode, ITypeResolver typeResolver) => new ExpressionsSerializer(typeResolver)
        .FromJson(jsonNode, () => null);

    /// <summary>
    /// otherArgType is a lazy hint for this node's type, taken from a sibling or an outer node; it
    /// is only invoked when a constant or array lacks its own type name. Unary operands go through
    /// the static overload, which builds a fresh serializer with the same resolver and passes a
    /// null hint.
    /// </summary>
    private Expression FromJson(JsonObject jsonNode, Func<Type> otherArgType)
    {
        // Enum.Parse throws for text that is no ExpressionType name; names that parse but aren't
        // listed below reach the default arm and throw ExpressionsException.
        var type = Enum.Parse<ExpressionType>(GetDiscriminator(jsonNode));

        // Each binary operand gets a hint that detects the opposite operand's type, falling back
        // to this node's own hint. Example: Equal with left a member access typed System.Int32 and
        // right a constant "5" without a type: the right hint finds Int32 on the left, so the
        // constant becomes int 5 instead of a type guessed from its text.
        return type switch
            {
            ExpressionType.IsTrue => Expression.IsTrue(FromJson(GetOperand(jsonNode), _typeResolver)),
            ExpressionType.IsFalse => Expression.IsFalse(FromJson(GetOperand(jsonNode), _typeResolver)),
            ExpressionType.Not => Expression.Not(FromJson(GetOperand(jsonNode), _typeResolver)),
            ExpressionType.AndAlso => Expression.AndAlso(
                FromJson(
                    LArg(jsonNode),
                    () => TryDetectType(RArg(jsonNode), otherArgType)),
                FromJson(
                    RArg(jsonNode),
                    () => TryDetectType(LArg(jsonNode), otherArgType))),
            ExpressionType.OrElse => Expression.OrElse(
                FromJson(
                    LArg(jsonNode),
                    () => TryDetectType(RArg(jsonNode), otherArgType)),
                FromJson(
                    RArg(jsonNode),
                    () => TryDetectType(LArg(jsonNode), otherArgType))),
            ExpressionType.Equal => Expression.Equal(
                FromJson(
                    LArg(jsonNode),
                    () => TryDetectType(RArg(jsonNode), otherArgType)),
                FromJson(
                    RArg(jsonNode),
                    () => TryDetectType(LArg(jsonNode), otherArgType))),
            ExpressionType.NotEqual => Expression.NotEqual(
                FromJson(
                    LArg(jsonNode),
                    () => TryDetectType(RArg(jsonNode), otherArgType)),
                FromJson(
                    RArg(jsonNode),
                    () => TryDetectType(LArg(jsonNode), otherArgType))),
            ExpressionType.LessThanOrEqual => Expression.LessThanOrEqual(
                FromJson(
                    LArg(jsonNode),
                    () => TryDetectType(RArg(jsonNode), otherArgType)),
                FromJson(
                    RArg(jsonNode),
                    () => TryDetectType(LArg(jsonNode), otherArgType))),
            ExpressionType.LessThan => Expression.LessThan(
                FromJson(
                    LArg(jsonNode),
                    () => TryDetectType(RArg(jsonNode), otherArgType)),
                FromJson(
                    RArg(jsonNode),
                    () => TryDetectType(LArg(jsonNode), otherArgType))),
            ExpressionType.GreaterThan => Expression.GreaterThan(
                FromJson(
                    LArg(jsonNode),
                    () => TryDetectType(RArg(jsonNode), otherArgType)),
                FromJson(
                    RArg(jsonNode),
                    () => TryDetectType(LArg(jsonNode), otherArgType))),
            ExpressionType.GreaterThanOrEqual => Expression.GreaterThanOrEqual(
                FromJson(
                    LArg(jsonNode),
                    () => TryDetectType(RArg(jsonNode), otherArgType)),
                FromJson(
                    RArg(jsonNode),
                    () => TryDetectType(LArg(jsonNode), otherArgType))),
            ExpressionType.MemberAccess => Property(jsonNode),
            ExpressionType.Call => Call(jsonNode),
            ExpressionType.Constant => Constant(jsonNode, otherArgType),
            ExpressionType.NewArrayInit => NewArrayInit(jsonNode, otherArgType),
            _ => throw new ExpressionsException($"Expression '{type}' not supported"),
            };
    }

    /// <summary>
    /// Builds a member access with no instance expression over a PropertyInfoStub that holds only
    /// the name and the resolved type. A property whose type can't be found throws here rather than
    /// producing an untyped node.
    /// </summary>
    private Expression Property(JsonObject propertyNode)
    {
        var name = GetName(propertyNode);
        var type = TryDetectPropertyType(propertyNode) ?? throw new
            ExpressionsException($"No type information for property '{name}'");
        return Expression.Property(null, new PropertyInfoStub(name, type));
    }

    /// <summary>
    /// An explicit type name wins, and the resolver is asked only without one. ParseType throws for
    /// an unknown name rather than returning null.
    /// </summary>
    private Type TryDetectPropertyType(JsonObject propertyNode)
    {
        var name = GetName(propertyNode);
        var type = GetTypeNameOrNull(propertyNode);

        if (type is null)
        {
            return _typeResolver.TryDetectPropertyType(name);
        }

        return ParseType(type);
    }

    /// <summary>
    /// The type comes from the node's own name, then from the hint, then from a guess on the text.
    /// The text is converted with that type's TypeDescriptor converter in invariant culture; for
    /// example "2.5" with a decimal hint becomes 2.5m. The converter throws when the text doesn't
    /// fit the type.
    /// </summary>
    private static ConstantExpression Constant(JsonObject constantNode, Func<Type?> prevNodeType)
    {
        var valueString = GetValueString(constantNode);
        var type = TryDetectConstantType(constantNode, prevNodeType) ?? throw new
            ExpressionsException($"No type information for constant '{valueString}'");
        return Expression.Constant(TypeDescriptor.GetConverter(type)
            .ConvertFromInvariantString(valueString), type);
    }

    /// <summary>
    /// declaringType holds the whole array type, as CreateNewArrayExpressionJsonObject writes it.
    /// Without it, the hint may be either an array type or an element type. A type with an element
    /// type is unwrapped, and any other type is used as the element type itself, so a hint of
    /// string[] or of string both give string elements.
    /// </summary>
    private static NewArrayExpression NewArrayInit(JsonObject arrayNode, Func<Type?> prevNodeType)
    {
        var arrayElements = GetElements(arrayNode);
        var declaringTypeName = GetDeclaringTypeNameOrNull(arrayNode);
        var type = declaringTypeName is not null ? ParseType(declaringTypeName) : null;
        Type? elementType;

        if (type is null)
        {
            type = prevNodeType() ?? throw new ExpressionsException("Failed to infer type automatically");
            elementType = type.HasElementType ? type.GetElementType() : type;
        }
        else
        {
            elementType = type.GetElementType();
        }

        // Only an explicit declaringType that is not an array can leave elementType null here,
        // because the hint branch falls back to the type itself.
        if (elementType is null) throw new
            ExpressionsException($"'{type.Name}' isn't array");

        var elements = new List<Expression>();
        // Each element is read as a constant with the element type forced, whatever its own
        // discriminator says. Null entries are skipped, so the array can be shorter than the JSON
        // list.
        foreach (var element in arrayElements)
        {
            if (element is null) continue;
            var constant = Constant(element.AsObject(), () => elementType);
            elements.Add(constant);
        }

        return Expression.NewArrayInit(elementType, elements);
    }

    /// <summary>
    /// The hint is invoked only when no explicit name is present, and guessing from the value only
    /// when both give null.
    /// </summary>
    private static Type? TryDetectConstantType(JsonObject constantNode, Func<Type?> prevNodeType)
    {
        var type = GetTypeNameOrNull(constantNode);
        var result = type is not null
            ? ParseType(type)
            : prevNodeType();

        if (result is not null)
        {
            return result;
        }

        return TryDetectValueType(GetValueString(constantNode));
    }

    /// <summary>
    /// Order decides the guess: "true" gives bool, "42" gives int because int is tried before
    /// float, "4.2" gives float, and double is reached only where float.TryParse fails. Non-numeric
    /// text such as "abc" yields null, which makes Constant throw.
    /// </summary>
    private static Type? TryDetectValueType(string valueString)
    {
        if (bool.TryParse(valueString, out _))
            return typeof(bool);

        if (int.TryParse(valueString, out _))
            return typeof(int);

        if (float.TryParse(valueString, out _))
            return typeof(float);

        if (double.TryParse(valueString, out _))
            return typeof(double);

        return null;
    }

    /// <summary>
    /// GetMemberInfo may return a generic method definition, which must be closed before
    /// Expression.Call. Explicit typeArgs are used first. Otherwise one type is taken from each
    /// argument that is not a property access, via TryGetType. Example: Contains with args
    /// [constant int[] {1,2}, member Age] skips Age and yields [int], giving Contains&lt;int&gt;.
    /// The count must match the method's generic parameters or MakeGenericMethod throws.
    /// </summary>
    private Expression Call(JsonObject callNode)
    {
        var (instance, memberInfo, args) = ReadMethodInfo(callNode);

        if (memberInfo.IsGenericMethod)
        {
            var typeArgs = GetTypeArgsOrNull(callNode);

            var types = Array.Empty<Type>();

            if (typeArgs is not null)
            {
                types = typeArgs.Select(item =>
                    {
                        // A null entry is rejected explicitly, because ParseType needs a name.
                        if (item is null)
                            throw new ExpressionsException("null is invalid value for type");
                        return ParseType(item.AsValue().ToString());
                    }
                    ).ToArray();
            }
            else if (args is not null)
            {
                types = args.Where(x => x.NodeType != ExpressionType.MemberAccess)
                    .Select(TryGetType)
                    .ToArray();
            }

            memberInfo = memberInfo.MakeGenericMethod(types!);
        }


        // instance stays null for static methods; Expression.Call checks the argument expressions
        // against the parameter types and throws on a mismatch.
        return Expression.Call(
            instance,
            memberInfo,
            args
        );
    }

    /// <summary>
    /// Reduces a type to the one a generic argument is most likely built from: int[] gives int,
    /// List&lt;string&gt; gives string, Func&lt;int,bool&gt; gives only its first argument int, and
    /// a plain int stays int.
    /// </summary>
    private static Type? TryGetType(Expression x)
    {
        var type = x.Type;

        if (type.HasElementType)
        {
            return x.Type.GetElementType();
        }

        if (type.IsGenericType)
        {
            return type.GenericTypeArguments.First();
        }

        return type;
    }

    /// <summary>
    /// Rebuilds the whole call, including its instance and arguments, just to read the return type.
    /// Generic arguments are not applied, so this is the return type of the method as found, such
    /// as bool for Any.
    /// </summary>
    private Type TryDetectMethodReturnType(JsonObject callNode) => ReadMethodInfo(callNode).Item2.ReturnType;

    /// <summary>
    /// The declaring type comes from the explicit name, else from the instance's type, else
    /// GetMemberInfo falls back to Enumerable. The instance is parsed with no hint.
    /// </summary>
    private (
        Expression? instance,
        MethodInfo memberInfo,
        IReadOnlyList<Expression>? args
    ) ReadMethodInfo(JsonObject callNode)
    {
        var instanceNode = GetInstanceOrNull(callNode);
        var instance = instanceNode is not null ? FromJson(instanceNode, () => null) : null;

        var declaringTypeName = GetDeclaringTypeNameOrNull(callNode);
        var declaringType = declaringTypeName is not null
            ? ParseType(declaringTypeName)
            : instance?.Type;

        var methodName = GetName(callNode);
        var args = ParseArgs(GetArgsOrNull(callNode));
        var memberInfo = GetMemberInfo(declaringType, methodName, args, instance);
        return (instance, memberInfo, args);
    }

    /// <summary>
    /// Used only to produce hints. It returns null for a missing node or an unknown discriminator,
    /// but ParseType and the method lookup it reaches can still throw.
    /// </summary>
    private Type? TryDetectType(JsonObject? jsonNode, Func<Type?> prevNodeType)
    {
        if (jsonNode is null) return null;

        if (!Enum.TryParse<ExpressionType>(GetDiscriminatorOrNull(jsonNode), out var type))
        {
            return null;
        }

        switch (type)
        {
            case ExpressionType.Not:
            case ExpressionType.IsTrue:
            case ExpressionType.IsFalse:
                return typeof(bool);
            case ExpressionType.AndAlso:
            case ExpressionType.Equal:
            case ExpressionType.GreaterThan:
            case ExpressionType.GreaterThanOrEqual:
            case ExpressionType.LessThan:
            case ExpressionType.LessThanOrEqual:
            case ExpressionType.NotEqual:
            case ExpressionType.OrElse:
                // Yields an operand's type, not the bool result of the node: the left side first,
                // the right as its fallback, then the outer hint. Example: GreaterThan of a member
                // typed Decimal and a constant "10" gives Decimal.
                return TryDetectType(LArg(jsonNode), () => TryDetectType(RArg(jsonNode), () => null)) ?? prevNodeType();
            case ExpressionType.MemberAccess:
                return TryDetectPropertyType(jsonNode);
            case ExpressionType.Call:
                return TryDetectMethodReturnType(jsonNode);
            case ExpressionType.Constant:
                return TryDetectConstantType(jsonNode, prevNodeType);
            default:
                return null;
        }
    }

    /// <summary>
    /// The assembly part of the name is matched by AssemblyResolver. A missing type becomes
    /// ExpressionsException rather than a null result.
    /// </summary>
    private static Type ParseType(string typeName)
    {
        return System.Type.GetType(typeName, AssemblyResolver, null) ?? throw new ExpressionsException($"Type '{typeName}' not found.");
    }

    /// <summary>
    /// Gives, for example, "System.Int32, System.Private.CoreLib". Version, culture and key token
    /// are left out, so AssemblyResolver can match by simple name alone.
    /// </summary>
    private static String GetTypeName(Type type) => $"{type.FullName}, {type.Assembly.GetName().Name}";
    
    /// <summary>
    /// Only assemblies already loaded into the domain are considered, and the first with the same
    /// simple name wins regardless of its version. A name not found yields null, and ParseType then
    /// throws.
    /// </summary>
    private static Assembly? AssemblyResolver(AssemblyName assemblyName) =>
        AppDomain.CurrentDomain
            .GetAssemblies()
            .FirstOrDefault(a => a.GetName().Name == assemblyName.Name);

    /// <summary>
    /// Each node writes its NodeType under "$type", the form FromJson parses back. Node kinds not
    /// handled below, such as parameters or lambdas, throw ExpressionsException.
    /// </summary>
    public static JsonObject ToJson(Expression expression)
    {
        // Called only with the expression being serialized, so expression.NodeType here is
        // MemberAccess. The written type is the member's value type, which Property reads back.
        JsonObject Member(MemberExpression memberExpression)
        {
            var ret = new JsonObject
            {
                [Discriminator] = expression.NodeType.ToString(),
                [Name] = memberExpression.Member.Name,
                [Type] = GetTypeName(memberExpression.Type),
            };

            // A parameter owner is left out, so a member of a lambda parameter is written as name
            // and type only. Any other owner is nested under the literal key "Expression".
            if (memberExpression.Expression is not null and not ParameterExpression)
            {
                ret.Add("Expression", ToJson(memberExpression.Expression));
            }

            return ret;
        }


        // Writes the generic arguments and the declaring type explicitly, so reading needs no
        // inference from arguments and no fallback to Enumerable.
        JsonObject MethodCall(MethodCallExpression methodCallExpression)
        {
            var ret = new JsonObject
            {
                [Discriminator] = expression.NodeType.ToString(),
                [Name] = methodCallExpression.Method.Name,
            };

            if (methodCallExpression.Method.IsGenericMethod)
            {
                ret.Add(TypeArgs,
                    new JsonArray(
                        methodCallExpression.Method.GetGenericArguments()
                            .Select(type => JsonValue.Create(GetTypeName(type))).Cast<JsonNode>()
                            .ToArray()));
            }

            if (methodCallExpression.Method.DeclaringType is not null)
            {
                ret.Add(DeclaringType, GetTypeName(methodCallExpression.Method.DeclaringType));
            }

            if (methodCallExpression.Object != null)
            {
                ret.Add(Instance, ToJson(methodCallExpression.Object));
            }

            ret.Add(Args,
                ToJson(methodCallExpression.Arguments)
            );
            return ret;
        }

        // The eight binary kinds write both operands under left and right, and the three unary
        // kinds write one operand; other kinds such as Add throw. Primitive constants are stored
        // as JSON values. Other types are stored as invariant text through Value_String, so a
        // decimal 2.5m is stored as "2.5".
        return expression switch
        {
            BinaryExpression le => le.NodeType switch
            {
                ExpressionType.AndAlso => new JsonObject
                {
                    [Discriminator] = expression.NodeType.ToString(),
                    [Left] = ToJson(le.Left),
                    [Right] = ToJson(le.Right)
                },
                ExpressionType.OrElse => new JsonObject
                {
                    [Discriminator] = expression.NodeType.ToString(),
                    [Left] = ToJson(le.Left),
                    [Right] = ToJson(le.Right)
                },
                ExpressionType.Equal => new JsonObject
                {
                    [Discriminator] = expression.NodeType.ToString(),
                    [Left] = ToJson(le.Left),
                    [Right] = ToJson(le.Right)
                },
                ExpressionType.NotEqual => new JsonObject
                {
                    [Discriminator] = expression.NodeType.ToString(),
                    [Left] = ToJson(le.Left),
                    [Right] = ToJson(le.Right)
                },
                ExpressionType.LessThan => new JsonObject
                {
                    [Discriminator] = expression.NodeType.ToString(),
                    [Left] = ToJson(le.Left),
                    [Right] = ToJson(le.Right)
                },
                ExpressionType.LessThanOrEqual => new JsonObject
                {
                    [Discriminator] = expression.NodeType.ToString(),
                    [Left] = ToJson(le.Left),
                    [Right] = ToJson(le.Right)
                },
                ExpressionType.GreaterThan => new JsonObject
                {
                    [Discriminator] = expression.NodeType.ToString(),
                    [Left] = ToJson(le.Left),
                    [Right] = ToJson(le.Right)
                },
                ExpressionType.GreaterThanOrEqual => new JsonObject
                {
                    [Discriminator] = expression.NodeType.ToString(),
                    [Left] = ToJson(le.Left),
                    [Right] = ToJson(le.Right)
                },
                _ =>
                    throw new ExpressionsException($"'{le.NodeType}' not implemented")
            },
            UnaryExpression le
                => le.NodeType switch
                {
                    ExpressionType.IsTrue =>
                        new JsonObject
                        {
                            [Discriminator] = expression.NodeType.ToString(),
                            [Operand] = ToJson(le.Operand),
                        },
                    ExpressionType.IsFalse =>
                        new JsonObject
                        {
                            [Discriminator] = expression.NodeType.ToString(),
                            [Operand] = ToJson(le.Operand),
                        },
                    ExpressionType.Not =>
                        new JsonObject
                        {
                            [Discriminator] = expression.NodeType.ToString(),
                            [Operand] = ToJson(le.Operand),
                        },
                    _ =>
                        throw new ExpressionsException($"'{le.NodeType}' not implemented")
                }
            ,
            MemberExpression le
                => Member(le),
            MethodCallExpression le => MethodCall(le),
            ConstantExpression le
                => new JsonObject
                {
                    [Discriminator] = expression.NodeType.ToString(),
                    [Type] = GetTypeName(le.Type),
                    [Value] = le.Type.IsPrimitive
                        ? JsonValue.Create(le.Value)
                        : Value_String(le.Type, le.Value)
                },
            NewArrayExpression le => CreateNewArrayExpressionJsonObject(le),
            _ => throw new ExpressionsException($"'{expression.NodeType}' not implemented")
        };
    }

    /// <summary>
    /// The array type goes under the declaringType key, where NewArrayInit reads it back to get the
    /// element type.
    /// </summary>
    private static JsonObject CreateNewArrayExpressionJsonObject(NewArrayExpression arrayInitExpression)
    {
        return new JsonObject()
        {
            [Discriminator] = arrayInitExpression.NodeType.ToString(),
            [DeclaringType] = GetTypeName(arrayInitExpression.Type),
            [Elements] = new JsonArray(arrayInitExpression.Expressions.Select(ToJson).Cast<JsonNode>().ToArray()),
        };
    }

    /// <summary>
    /// Arguments keep their order, which ParseArgs and the parameter matching in Expression.Call
    /// rely on.
    /// </summary>
    private static JsonNode ToJson(ReadOnlyCollection<Expression> expressions) => new JsonArray(
        expressions.Select(ToJson).Cast<JsonNode>().ToArray()
    );

    /// <summary>
    /// Searches public static methods when there is no instance, public instance methods otherwise.
    /// It takes the first method matching name and parameter count, without comparing parameter
    /// types. Example: a call to Any with two arguments picks Any(source, predicate) over
    /// Any(source); among overloads with equal counts, the reflection order decides.
    /// </summary>
    internal static MethodInfo GetMemberInfo(Type? declaringType, string methodName,
        IReadOnlyList<Expression>? args, Expression? instance)
    {
        // declaringType can be null for 'Enumerable.Any(Func<...'
        declaringType ??= ResolveType(methodName);

        return declaringType.GetMethods(BindingFlags.Public | (instance is null ? BindingFlags.Static : BindingFlags.Instance))
            .FirstOrDefault(mi => mi.Name == methodName && mi.GetParameters().Length == (args?.Count ?? 0)) ??
               throw new ExpressionsException($"No method with name '{methodName}' has been found");
    }

    /// <summary>
    /// Only Enumerable is tried: any method name it declares makes it the declaring type, and any
    /// other name throws.
    /// </summary>
    internal static Type ResolveType(string methodName)
    {
        return typeof(Enumerable).GetMethods().Any(mi => mi.Name == methodName)
            ? typeof(Enumerable)
            : throw new ExpressionsException(
                $"No method with name '{methodName}' has been found in 'System.Linq.Enumerable'");
    }

    /// <summary>
    /// A null array gives null args, and null entries are dropped. Each argument's hint lazily
    /// scans the whole list, including the argument itself, for the first property access. It uses
    /// that property's type, unwrapped to its element type if it is an array. Example: [member Tags
    /// typed System.String[], constant "x"] types "x" as string. The scan stops at the first
    /// property access even if no type is found for it.
    /// </summary>
    private IReadOnlyList<Expression>? ParseArgs(JsonArray? jsonArray) => jsonArray?.Cast<JsonNode?>()
        .Where(node => node is not null).Cast<JsonNode>().Select(node => FromJson(node.AsObject(), () =>
        {
            Type? elementType = null;
            foreach (var expression in jsonArray)
            {
                if (expression is not null)
                {
                    var expressionJsonObject = expression.AsObject();
                    if (Enum.TryParse<ExpressionType>(Helper.GetDiscriminator(expressionJsonObject), out var type)
                        && type == ExpressionType.MemberAccess)
                    {
                        elementType = TryDetectPropertyType(expressionJsonObject);
                        if (elementType?.HasElementType ?? false)
                        {
                            elementType = elementType!.GetElementType();
                        }
                        break;
                    }
                }
            }

            return elementType;
        })).ToList();

    /// <summary>
    /// Null passes through. DateTime uses the round-trip "O" format, which keeps ticks and Kind.
    /// Other types use their TypeDescriptor converter in invariant culture, matching the conversion
    /// back in Constant.
    /// </summary>
    internal static string? Value_String(Type type, object? value)
    {
        if (value is null) return null;
        if (type == typeof(DateTime))
        {
            return ((DateTime)value).ToString(@"O", CultureInfo.InvariantCulture);
        }

        return TypeDescriptor.GetConverter(type).ConvertToInvariantString(value);
    }

    /// <summary>
    /// Never resolves a name, so with it every property node must carry an explicit type.
    /// </summary>
    private sealed class TypeResolverStub : ITypeResolver
    {
        Type? ITypeResolver.TryDetectPropertyType(string propertyName) => null;
    }
}
