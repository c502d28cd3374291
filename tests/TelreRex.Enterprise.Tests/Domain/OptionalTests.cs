/*
 * These tests check that Optional.Create uses a marker value to tell an unset field from an
 * explicit null and from a real value. The converting overload must call its converter only for
 * real values.
 */
using TelreRex.Enterprise.Domain;
using Xunit;

namespace TelreRex.Enterprise.Tests.Domain;

public class OptionalTests
{
    [Fact]
    public void Create_TellsValue_ExplicitNull_AndUnset_Apart()
    {
        var value = Optional<string>.Create("a", "-");
        Assert.True(value.IsDefined);
        Assert.False(value.IsNull);
        Assert.True(value.TryGetValue(out var text));
        Assert.Equal("a", text);

        var explicitNull = Optional<string>.Create(null, "-");
        Assert.True(explicitNull.IsDefined);
        Assert.True(explicitNull.IsNull);
        Assert.False(explicitNull.TryGetValue(out _));

        var unset = Optional<string>.Create("-", "-");
        Assert.False(unset.IsDefined);
        Assert.False(unset.IsNull);
        Assert.False(unset.TryGetValue(out _));
    }

    [Fact]
    public void Create_ConvertsOnlyRealValues()
    {
        // Converter calls are counted, to show the marker and null paths skip conversion.
        var calls = 0;
        int Convert(string s)
        {
            calls++;
            return s.Length;
        }

        Assert.False(Optional<int>.Create<string>("?", "?", Convert).IsDefined);
        Assert.True(Optional<int>.Create<string>(null, "?", Convert).IsNull);
        Assert.Equal(0, calls);

        // For "abc" the converter runs once and gives 3.
        Assert.True(Optional<int>.Create<string>("abc", "?", Convert).TryGetValue(out var length));
        Assert.Equal(3, length);
        Assert.Equal(1, calls);
    }
}
