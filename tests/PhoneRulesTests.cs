using BravoLia.Telephone;
using Xunit;

namespace BravoLia.Telephone.Tests;

public class PhoneRulesTests
{
    [Fact]
    public void NumbersAreNormalizedToTenDigits()
    {
        Assert.Equal("0612345678", PhoneService.Normalize("06 12-34.56 78"));
        Assert.Throws<InvalidOperationException>(() => PhoneService.Normalize("0612"));
    }
}
