using System;
using System.Linq;
using MiscHelpers;
using Xunit;

namespace ExtractCore.Tests
{
    /// <summary>
    /// These inputs have no NAL header byte, so the index counts from the start of the array.
    /// </summary>
    public class GetVuiInsertionTests
    {
        [Theory]
        [InlineData("42c01fd900a02ff950", "421ffa8834e0a3d3f077f472fd30")] // Baseline 640x360, level 3.1: capped at 16
        [InlineData("640029acb200a00b72", "64ddab0701675b35328531507723aa")] // High 1280x720, level 4.1: 9
        [InlineData("640028ace401e0113f68", "64c9a6fca74768d35bb68a5b78fe3c")] // High 1920x1080 interlaced, level 4.0: 4
        [InlineData("42100bed0589c8", "42bdd58d380f722291282572")] // Baseline level 1b: 4
        [InlineData("64101facda0280be40", "645ca25281e4a64799be6acf33")] // High with constraint_set3_flag: 0
        [InlineData("64001ead80f001fcbfffe108ffffffffffffffffed01687b20", "640e52e5c1b31592532311fabab2e6eb8308cd15f77ba07d07b7d27bffd2")] // High 720x480, level 3.0, scaling lists 0, 1, 6 and 7 present: 6
        [InlineData("4d401ed0a88438a40b04b2", "4d7f600c70b5c43b4df110bce4219f3485")] // Main, pic_order_cnt_type 1: 16
        [InlineData("42c028ed000004000003020c80", "4204bf751fa36198445de66edc3e21c176")] // emulation-prevention byte: 0
        public void AddsVuiToSpsWithoutOne(string input, string patched)
        {
            byte[] sps = Convert.FromHexString(input);

            (int index, byte[] replacement) = BitstreamHelpers.GetVuiInsertion(sps).Value;

            // Only the first index bytes are kept, so the expected output also checks everything
            // the replacement puts after them.
            Assert.Equal(patched, Convert.ToHexStringLower(sps.Take(index).Concat(replacement).ToArray()));
        }

        [Theory]
        [InlineData("42c01fd900a02ff97011000003000100000300320f183248")] // already has a VUI
        [InlineData("6e001facda0b1390")] // High 10 (profile_idc 110)
        public void LeavesSpsAsItIs(string input)
        {
            // Null means no change is needed, which the helper keeps apart from the
            // FormatException thrown for malformed input.
            Assert.Null(BitstreamHelpers.GetVuiInsertion(Convert.FromHexString(input)));
        }

        [Theory]
        [InlineData("420009ed0589c8")] // level_idc 9
        [InlineData("42001eed0589c0")] // no stop bit after the VUI flag
        public void RejectsMalformedSps(string input)
        {
            Assert.Throws<FormatException>(() => BitstreamHelpers.GetVuiInsertion(Convert.FromHexString(input)));
        }
    }
}
