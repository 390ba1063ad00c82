/*
 * xUnit tests for the static helpers on Program and for reading a StatusReply from JSON. Each test
 * calls the helpers directly and checks their results against fixed inputs.
 */
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace ElreLia
{
	public class ProgramTests
	{
		[Fact]
		public void ActivationKeyDropsWhiteSpaceAndUpperCases()
		{
			// Spaces, tabs and line breaks are removed even between groups, hyphens stay, and
			// letters are upper-cased.
			Assert.Equal("ABCD-EF12-3456", Program.ActivationKey(" abcd-ef12\r\n- 3456\t"));
		}

		[Fact]
		public void DeriveGivesA32ByteKeyForEachLabel()
		{
			var key = Encoding.UTF8.GetBytes("0123456789abcdef0123456789abcdef");
			// Each label yields a 32-byte key, different labels give different keys, and the same
			// label always repeats its key.
			Assert.Equal(32, Program.Derive(key, "mac").Length);
			Assert.NotEqual(Program.Derive(key, "mac"), Program.Derive(key, "enc"));
			Assert.Equal(Program.Derive(key, "enc"), Program.Derive(key, "enc"));
		}

		[Fact]
		public void HashAndHexGiveTheSha256Digest()
		{
			// The known SHA-256 digest of "abc", written by Hex as lower-case hex.
			Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", Program.Hex(Program.Hash(Encoding.ASCII.GetBytes("abc"))));
		}

		[Fact]
		public void EqualMatchesOnlyTheSameDigest()
		{
			// Comparison ignores case, but a differing character, extra length or null fails.
			Assert.True(Program.Equal("ba7816bf", "BA7816BF"));
			Assert.False(Program.Equal("ba7816bf", "ba7816be"));
			Assert.False(Program.Equal("ba7816bf", "ba7816bf00"));
			Assert.False(Program.Equal("ba7816bf", null));
		}

		[Fact]
		public void MachineHashIsStableLowerCaseHex()
		{
			Assert.Equal(Program.MachineHash(), Program.MachineHash());
			// 64 lower-case hex characters, as a 32-byte digest gives.
			Assert.Matches("^[0-9a-f]{64}$", Program.MachineHash());
		}

		[Fact]
		public void ReplyIsReadWithItsManifestAndParts()
		{
			// A size of 3000000000 is above the Int32 maximum, so this checks that it reads
			// without overflow.
			var reply = new JavaScriptSerializer().Deserialize<StatusReply>("{\"state\":\"Approved\",\"licence\":\"L\",\"grant\":{\"Company\":\"C\",\"Mcc\":\"M\"},\"manifest\":{\"version\":\"v\",\"size\":3000000000,\"parts\":[{\"path\":\"/p\",\"sha256\":\"ab\",\"size\":5}]}}");
			Assert.Equal("Approved", reply.state);
			Assert.Equal("C", reply.grant.Company);
			Assert.Equal(3000000000, reply.manifest.size);
			Assert.Equal("ab", reply.manifest.parts[0].sha256);
		}
	}
}
