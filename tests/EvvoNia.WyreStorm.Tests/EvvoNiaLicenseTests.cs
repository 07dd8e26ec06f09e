/*
 * Checks EvvoNiaLicense against LicenseDoubles, whose server answers Ok unless a test swaps
 * Answer. An Ok verdict makes the license valid and is stored, while other verdicts, a blank key
 * and an unreachable server leave it invalid. A stored verdict covers only its own key, and a late
 * answer for an old key is dropped. The doubles answer with completed tasks, so each assertion
 * that follows Start, CheckNow or SetLicenseKey without a wait expects the check to have finished
 * already.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using EvvoNia.Crestron.Licensing;
using Xunit;

namespace EvvoNia.WyreStorm.Tests
{
    public class EvvoNiaLicenseTests
    {
        private readonly LicenseDoubles _doubles = new LicenseDoubles();

        [Fact]
        public void OkFromTheServerMakesItValidAndIsKept()
        {
            var statuses = new List<LicenseStatus>();
            var license = _doubles.Create();
            license.StatusChanged += statuses.Add;
            license.Start("KEY-1");

            Assert.True(license.IsValid);
            // StatusChanged is expected to fire exactly once for one check.
            Assert.True(Assert.Single(statuses).IsValid);
            Assert.Equal("License valid", license.Text);
            Assert.Contains("key=KEY-1", Assert.Single(_doubles.Urls));
            // The verdict is stored under TEST, the PersistKey that LicenseDoubles.Create sets.
            Assert.StartsWith("Ok|", _doubles.Stored["TEST"]);
        }

        [Theory]
        [InlineData("Revoked", "Licença recusada")]
        [InlineData("Pending", "Licença aguardando ativação")]
        [InlineData("Okay", "Servidor de licenças inacessível - licença não verificada")]
        public void AnythingButOkLeavesItInvalid(string verdict, string text)
        {
            // An unrecognised verdict such as Okay is expected to read like an unreachable server,
            // not like a refusal.
            _doubles.Answer = url => Task.FromResult(LicenseDoubles.Verdict(verdict));
            var license = _doubles.Create("pt-BR");
            license.Start("KEY-1");
            Assert.False(license.IsValid);
            Assert.Equal(text, license.Text);
        }

        [Fact]
        public void AnEmptyKeyAsksNothing()
        {
            var license = _doubles.Create();
            LicenseStatus status = null;
            license.StatusChanged += s => status = s;
            license.Start("  ");
            Assert.Empty(_doubles.Urls);
            Assert.False(status.IsValid);
            Assert.Equal("Enter the license key", status.Text);
        }

        [Fact]
        public void AnUnreachableServerKeepsTheStoredVerdictOfThatKeyOnly()
        {
            // The stored form in this test is the verdict, a number and the key, joined by '|'.
            _doubles.Stored["TEST"] = "Ok|639000000000000000|KEY-1";
            _doubles.Answer = null;
            var license = _doubles.Create();
            license.Start("KEY-1");
            Assert.True(license.IsValid);
            Assert.Equal("License server unreachable - License valid (checked 2025-11-29)", license.Text);

            // A 500 status is expected to count as unreachable whatever its body says, so the
            // stored Ok still holds.
            _doubles.Answer = url => Task.FromResult(new LicenseHttpResponse(500, "{\"verdict\":\"Revoked\"}"));
            license.CheckNow();
            Assert.True(license.IsValid);

            // The stored verdict belongs to KEY-1, so it does not carry over to KEY-2.
            license.SetLicenseKey("KEY-2");
            Assert.False(license.IsValid);
        }

        [Fact]
        public void ANewKeyChecksAgainAndDropsTheOldPendingAnswer()
        {
            var late = new TaskCompletionSource<LicenseHttpResponse>();
            _doubles.Answer = url => late.Task;
            var license = _doubles.Create();
            license.Start("KEY-1");
            // Setting the key the license already has sends no second request.
            license.SetLicenseKey("KEY-1");
            Assert.Single(_doubles.Urls);

            _doubles.Answer = url => Task.FromResult(LicenseDoubles.Verdict("Revoked"));
            license.SetLicenseKey("KEY-2");
            // The KEY-1 answer arrives only after the key changed, and it must not overwrite the
            // KEY-2 refusal.
            late.SetResult(LicenseDoubles.Verdict("Ok"));
            Assert.Contains("key=KEY-2", _doubles.Urls[1]);
            Assert.False(license.IsValid);
            Assert.Equal("License refused", license.Text);
        }
    }
}
