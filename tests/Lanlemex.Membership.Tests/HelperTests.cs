/*
 * Tests four membership helpers: IntegrityMarker's per-product marker file, PhoneDisplay's number
 * masking, MembershipErrorText's reduction of an exception to one message, and
 * MutableProductFeatureGate's grants that expire. The integrity test uses a random product name
 * and deletes its marker file afterwards.
 */
using System.Net;
using System.Text.Json;
using AccountPlatform.Client.Http;

namespace Lanlemex.Membership.Tests;

public sealed class HelperTests
{
    [Fact]
    public void Integrity_marker_is_written_and_removed_by_status()
    {
        var product = "test-" + Guid.NewGuid().ToString("N");
        try
        {
            // Sixty changed names are passed in, and the assertion below expects only 50 of them
            // in the file.
            IntegrityMarker.Apply(product, Protocol.StatusTampered, Enumerable.Range(0, 60).Select(i => "f" + i).ToArray());
            Assert.True(IntegrityMarker.IsTampered(product));
            using (var marker = JsonDocument.Parse(File.ReadAllText(IntegrityMarker.PathFor(product))))
                Assert.Equal(50, marker.RootElement.GetProperty("changed").GetArrayLength());
            // A status that is neither tampered nor protected leaves the marker as it is.
            IntegrityMarker.Apply(product, "other", []);
            Assert.True(IntegrityMarker.IsTampered(product));
            // The protected status removes the marker.
            IntegrityMarker.Apply(product, Protocol.StatusProtected, []);
            Assert.False(IntegrityMarker.IsTampered(product));
        }
        finally { File.Delete(IntegrityMarker.PathFor(product)); }
    }

    [Fact]
    public void Phone_numbers_are_masked()
    {
        // The country code and separators are stripped, and the middle four digits are masked.
        Assert.Equal("138****5678", PhoneDisplay.MaskFull("+86 138-1234-5678"));
        // A number the test expects to be refused, and blank input, both give null.
        Assert.Null(PhoneDisplay.MaskFull("23812345678"));
        Assert.Null(PhoneDisplay.MaskFull(" "));
        Assert.Equal("138****5678", PhoneDisplay.Format("+86138****5678", null));
        // A second, known mask replaces the first only when they agree, here on 138 and 567. When
        // they disagree, as on the next line, the first is kept.
        Assert.Equal("138****4567", PhoneDisplay.Format("1381****567", "138****4567"));
        Assert.Equal("138****567", PhoneDisplay.Format("1381****567", "139****4567"));
        // Text that is not a phone number is returned trimmed; null input gives null.
        Assert.Equal("someone", PhoneDisplay.Format(" someone ", null));
        Assert.Null(PhoneDisplay.Format(null, "138****4567"));
    }

    [Fact]
    public void Errors_become_one_sentence()
    {
        Assert.Equal("code sent", MembershipErrorText.Describe(new SmsLoginException("code sent"), true, false));
        Assert.Equal("refused", MembershipErrorText.Describe(new ProductApiException("X", "refused", HttpStatusCode.BadGateway, null), false, true));
        // The network failure is found through both the AggregateException and the inner exception
        // it wraps.
        Assert.Equal(MembershipErrorText.Network, MembershipErrorText.Describe(new AggregateException(new InvalidOperationException("x", new HttpRequestException())), false, true));
        // An OIDC error of "timeout" counts as a network failure.
        Assert.Equal(MembershipErrorText.Network, MembershipErrorText.Describe(new ProductOidcException("timeout", "t"), false, true));
        // With no specific match, the two flags pick the fallback text: both false gives
        // NotConfigured, the second true gives TestModeFallback, and the third true gives
        // ProductionFallback.
        Assert.Equal(MembershipErrorText.NotConfigured, MembershipErrorText.Describe(new InvalidOperationException(), false, false));
        Assert.Equal(MembershipErrorText.TestModeFallback, MembershipErrorText.Describe(new InvalidOperationException(), true, false));
        Assert.Equal(MembershipErrorText.ProductionFallback, MembershipErrorText.Describe(new ProductOidcException("access_denied", "d"), false, true));

        Exception deep = new HttpRequestException();
        // Eight wrappers put the HttpRequestException deeper than IsNetworkFailure searches, so
        // the result is false.
        for (var i = 0; i < 8; i++) deep = new InvalidOperationException("wrap", deep);
        Assert.False(MembershipErrorText.IsNetworkFailure(deep));
    }

    [Fact]
    public void Feature_gate_grants_until_its_expiry()
    {
        var now = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
        // The clock delegate reads the local now, so the test advances time by assigning to it.
        var gate = new MutableProductFeatureGate(() => now);
        Assert.False(gate.Allows("pro"));
        // A duplicated feature name is accepted.
        gate.Replace(["pro", "pro"], now.AddMinutes(1));
        Assert.True(gate.Allows("pro"));
        // Feature names are matched case-sensitively.
        Assert.False(gate.Allows("PRO"));
        // A blank name makes Replace throw and keeps the earlier grant in force.
        Assert.Throws<ArgumentException>(() => gate.Replace(["other", " "], now.AddHours(1)));
        Assert.True(gate.Allows("pro"));
        now = now.AddMinutes(1);
        // The grant ends exactly at its expiry time.
        Assert.False(gate.Allows("pro"));
        gate.Replace(["pro"], now.AddMinutes(1));
        // RevokeAll removes a grant before it expires.
        gate.RevokeAll();
        Assert.False(gate.Allows("pro"));
    }
}
