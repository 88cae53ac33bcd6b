/*
 * Parses an H.264 sequence parameter set that begins at profile_idc and, when the set carries no
 * VUI, builds replacement tail bytes that add a minimal VUI with only bitstream restriction
 * fields. GetVuiInsertion drives the parse through Read, ReadExpGol and ReadSignedExpGol, which
 * share one bit cursor passed by ref. AdvanceBit moves that cursor and steps over
 * emulation-prevention 0x03 bytes. The new bits are packed MSB-first into a ulong with Append and
 * ToExpGol, then split into bytes that replace the input from the byte holding the vui flag to the
 * end. Profiles other than 66, 77, 88 and 100, or an existing VUI, yield null; malformed input
 * throws FormatException.
 */
using System;
using System.Collections.Generic;

namespace MiscHelpers
{
    public static class BitstreamHelpers
    {
        /// <summary>
        /// MaxDpbMbs in macroblocks, keyed by level_idc (level times ten, e.g. 31 for level 3.1).
        /// Level 1b shares level_idc 11 and is handled in code instead.
        /// </summary>
        private static readonly Dictionary<uint, uint> MaxDpbMbsTable = new Dictionary<uint, uint>
        {
            { 10, 396 },
            { 11, 900 },
            { 12, 2376 },
            { 13, 2376 },
            { 20, 2376 },
            { 21, 4752 },
            { 22, 8100 },
            { 30, 8100 },
            { 31, 18000 },
            { 32, 20480 },
            { 40, 32768 },
            { 41, 32768 },
            { 42, 34816 },
            { 50, 110400 },
            { 51, 184320 },
            { 52, 184320 },
            { 60, 696320 },
            { 61, 696320 },
            { 62, 696320 }
        };

        /// <summary>
        /// Inspect SPS (Sequence Parameter Set) for H264 streams and build a VUI for streams that have none.
        /// Most fields are only read to be skipped.
        /// </summary>
        /// <returns>(index of the first SPS byte to replace, replacement bytes including the VUI)</returns>
        public static (int, byte[])? GetVuiInsertion(ReadOnlySpan<byte> nalu)
        {
            // Bit offset into the raw span, counting any skipped 0x03 bytes, so dividing it by 8
            // gives a byte index into nalu directly.
            int pos = 0;

            // profile_idc
            uint profileIdc = Read(nalu, ref pos, 8);

            // only normal H264 profile stream SPS can be handled.
            switch (profileIdc)
            {
                case 66: // BaseLine
                case 77: // Main
                case 88: // Extend
                case 100: // High
                    break;
                default:
                    return null;
            }

            // constraint_set0_flag
            Read(nalu, ref pos, 1);
            // constraint_set1_flag
            Read(nalu, ref pos, 1);
            // constraint_set2_flag
            Read(nalu, ref pos, 1);
            // constraint_set3_flag
            uint constraintSet3Flag = Read(nalu, ref pos, 1);
            // reserved_zero_4bits
            Read(nalu, ref pos, 4);
            // level_idc
            uint levelIdc = Read(nalu, ref pos, 8);
            // seq_parameter_set_id
            ReadExpGol(nalu, ref pos);

            // skip High(100)-profile specific syntax parts
            if (profileIdc == 100)
            {
                // chroma_format_idc also decides how many scaling lists follow: 12 when it is 3,
                // otherwise 8.
                uint chromaFormatIdc = ReadExpGol(nalu, ref pos);
                if (chromaFormatIdc == 3)
                    // separate_colour_plane_flag
                    Read(nalu, ref pos, 1);
                // bit_depth_luma_minus8
                ReadExpGol(nalu, ref pos);
                // bit_depth_chroma_minus8
                ReadExpGol(nalu, ref pos);
                // qpprime_y_zero_transform_bypass_flag
                Read(nalu, ref pos, 1);
                uint seqScalingMatrixPresentFlag = Read(nalu, ref pos, 1);
                if (seqScalingMatrixPresentFlag == 1)
                {
                    // The first six lists are 4x4 with 16 entries and the rest are 8x8 with 64.
                    // nextScale can stand in for lastScale because it only changes while nonzero,
                    // and once it reaches 0 the rest of the list is not coded. Example: a delta of
                    // 3 from 8 gives 11.
                    for (int i = 0; i < (chromaFormatIdc != 3 ? 8 : 12); i++)
                    {
                        // seq_scaling_list_present_flag[i]
                        if (Read(nalu, ref pos, 1) == 0)
                            continue;
                        // scaling_list(): delta_scale until nextScale is 0; lastScale equals nextScale until then
                        for (int j = 0, nextScale = 8; j < (i < 6 ? 16 : 64) && nextScale != 0; j++)
                            nextScale = (nextScale + ReadSignedExpGol(nalu, ref pos) + 256) % 256;
                    }
                }
            }

            // log2_max_frame_num_minus4
            ReadExpGol(nalu, ref pos);

            uint picOrderCntType = ReadExpGol(nalu, ref pos);
            // Type 2 and any other value carry no extra fields here, so nothing is read for them.
            switch (picOrderCntType)
            {
                case 0:
                    // log2_max_pic_order_cnt_lsb_minus4
                    ReadExpGol(nalu, ref pos);
                    break;
                // The offsets are signed codes, but a signed code has the same bit length as an
                // unsigned one, so ReadExpGol skips them correctly.
                case 1:
                    // delta_pic_order_always_zero_flag
                    Read(nalu, ref pos, 1);
                    // offset_for_non_ref_pic
                    ReadExpGol(nalu, ref pos);
                    // offset_for_top_to_bottom_field
                    ReadExpGol(nalu, ref pos);
                    // The loop count comes straight from the stream, and each pass consumes one
                    // code.
                    uint numRefFramesInPicOrderCntCycle = ReadExpGol(nalu, ref pos);
                    for (int i = 0; i < numRefFramesInPicOrderCntCycle; i++)
                        // offset_for_ref_frame[i]
                        ReadExpGol(nalu, ref pos);
                    break;
            }

            // num_ref_frames
            ReadExpGol(nalu, ref pos);
            // gaps_in_frame_num_value_allowed_flag
            Read(nalu, ref pos, 1);
            // pic_width_in_mbs_minus1
            uint picWidthInMbsMinus1 = ReadExpGol(nalu, ref pos);
            // pic_height_in_map_units_minus1
            uint picHeightInMapUnitsMinus1 = ReadExpGol(nalu, ref pos);
            // frame_mbs_only_flag
            uint frameMbsOnlyFlag = Read(nalu, ref pos, 1);
            if (frameMbsOnlyFlag == 0)
                // mb_adaptive_frame_field_flag
                Read(nalu, ref pos, 1);
            // direct_8x8_inference_flag
            Read(nalu, ref pos, 1);
            uint frameCroppingFlag = Read(nalu, ref pos, 1);
            if (frameCroppingFlag == 1)
            {
                // frame_crop_left_offset
                ReadExpGol(nalu, ref pos);
                // frame_crop_right_offset
                ReadExpGol(nalu, ref pos);
                // frame_crop_top_offset
                ReadExpGol(nalu, ref pos);
                // frame_crop_bottom_offset
                ReadExpGol(nalu, ref pos);
            }

            // only streams without VUI are handled
            int vuiFlagPos = pos;
            if (Read(nalu, ref pos, 1) == 1) // vui_parameters_present_flag
                return null;

            // ----------------------
            // insert custom VUI here
            // ----------------------

            // check RBSP alignment
            int byteIndex = pos / 8;
            // After the flag the cursor must sit in the last byte, and the rest of that byte must
            // be the stop bit followed by zeros. Example: with bitIndex 3 and byte 10110000,
            // shifting left by 3 and masking leaves 10000000, which is 0x80.
            int bitIndex = pos % 8;
            if (byteIndex != nalu.Length - 1)
                throw new FormatException("Incorrect format.");

            uint lastByte = nalu[byteIndex];
            if ((lastByte << bitIndex & 0xff) != 0x80)
                throw new FormatException("Incorrect format.");

            ulong vui = 0;
            // The first eight zero bits clear the aspect ratio, overscan, video signal type,
            // chroma location, timing, NAL HRD, VCL HRD and pic_struct flags. The denominators and
            // mv lengths are written as finished Exp-Golomb codes: 011 is codeNum 2, 010 is 1,
            // 000010000 is 15, and a single 1 is 0. This gives 35 fixed bits.
            int vuiLength = 0;

            // aspect_ratio_info_present_flag to pic_struct_present_flag
            Append(ref vui, ref vuiLength, 0, 8);
            // bitstream_restriction_flag
            Append(ref vui, ref vuiLength, 1, 1);
            // motion_vectors_over_pic_boundaries_flag
            Append(ref vui, ref vuiLength, 1, 1);
            // max_bytes_per_pic_denom
            Append(ref vui, ref vuiLength, 3, 3);
            // max_bits_per_mb_denom
            Append(ref vui, ref vuiLength, 2, 3);
            // log2_max_mv_length_horizontal and log2_max_mv_length_vertical
            Append(ref vui, ref vuiLength, 16, 9);
            Append(ref vui, ref vuiLength, 16, 9);
            // max_num_reorder_frames
            Append(ref vui, ref vuiLength, 1, 1);

            // max_dec_frame_buffering
            uint maxDecFrameBuffering;
            // Profile 100 with constraint_set3_flag takes 0; every other case derives the value
            // from the level's DPB size.
            if (profileIdc == 100 && constraintSet3Flag == 1)
                maxDecFrameBuffering = 0;
            else
            {
                // MaxDpbMbs / ((pic_width_in_mbs_minus1 + 1) * (pic_height_in_map_units_minus1 + 1) * (frame_mbs_only_flag ? 1 : 2))
                uint maxDpbMbs;
                ulong picWidthInMbs = (ulong)picWidthInMbsMinus1 + 1;
                // (2 - frame_mbs_only_flag) doubles the map-unit height when the flag is 0.
                ulong picHeightInMbs = (2 - frameMbsOnlyFlag) * ((ulong)picHeightInMapUnitsMinus1 + 1);
                // Rejects sizes whose product would overflow a uint. The divisor is at least 1
                // because both dimensions had 1 added.
                if (picWidthInMbs > uint.MaxValue / picHeightInMbs)
                    throw new FormatException("Incorrect format.");
                uint picSizeInMbs = (uint)(picWidthInMbs * picHeightInMbs);
                // level_idc 11 together with constraint_set3_flag means level 1b.
                if (levelIdc == 11 && constraintSet3Flag == 1)
                    maxDpbMbs = 396;
                else if (!MaxDpbMbsTable.TryGetValue(levelIdc, out maxDpbMbs))
                    throw new FormatException("Incorrect format.");

                // Example: level 40 (32768) at 120x68 macroblocks, which is 1920x1088 progressive,
                // gives 8160 macroblocks, so 32768/8160 = 4. The result is capped at 16, so its
                // code is at most 9 bits.
                maxDecFrameBuffering = Math.Min(maxDpbMbs / picSizeInMbs, 16);
            }

            (uint code, int codeLength) = ToExpGol(maxDecFrameBuffering);

            // max_dec_frame_buffering
            Append(ref vui, ref vuiLength, code, codeLength);

            // Replacement starts at the byte holding the vui flag. Example: the flag at bit 21
            // gives byte 2, where the top 5 bits are kept, followed by a flag set to 1, the VUI,
            // and a new stop bit.
            int remainingByteIndex = vuiFlagPos / 8;
            int remainingBitLength = vuiFlagPos % 8;
            byte remainingBits = nalu[remainingByteIndex];
            ulong newData = 0;
            int newLength = 0;

            // Shifting right by 8 - remainingBitLength keeps only the bits before the flag. When
            // that length is 0, this gives 0, and Append adds nothing.
            uint existingRemainingBits = (uint)remainingBits >> (8 - remainingBitLength);
            Append(ref newData, ref newLength, existingRemainingBits, remainingBitLength);
            Append(ref newData, ref newLength, 1, 1); // vui_parameters_present_flag
            Append(ref newData, ref newLength, vui, vuiLength);
            // rbsp_stop_one_bit
            Append(ref newData, ref newLength, 1, 1);

            // align with '0' bits
            newData = newData << (64 - newLength);

            // At most 7 + 1 + 44 + 1 = 53 bits fit in the ulong. Once left-justified, each pass
            // takes the top byte of newData shifted by i, giving ceil(newLength/8) bytes with zero
            // padding in the last one.
            List<byte> final = new List<byte>();
            for (int i = 0; i < newLength; i += 8)
            {
                final.Add((byte)((newData << i) >> 56));
            }

            // The caller is expected to replace the bytes from this index to the end of the span
            // with these bytes.
            return (remainingByteIndex, final.ToArray());
        }

        /// <summary>
        /// MSB-first: cursor bit 0 is the high bit of byte 0. Escape bytes are not checked here, so
        /// this relies on AdvanceBit having already moved past them.
        /// </summary>
        private static uint GetCurrentBit(ReadOnlySpan<byte> nalu, int pos)
        {
            int byteIndex = pos / 8;
            int bitIndex = pos % 8;
            return ((uint)nalu[byteIndex] >> (7 - bitIndex)) & 1;
        }

        /// <summary>
        /// Throws FormatException as soon as the incremented position falls outside the span.
        /// </summary>
        private static void AdvanceBit(ReadOnlySpan<byte> nalu, ref int pos)
        {
            pos++;

            int byteIndex = pos / 8;
            int bitIndex = pos % 8;

            if (byteIndex >= nalu.Length)
                throw new FormatException("End of NALU reached.");

            // On entering a new byte, a 0x03 after two zero bytes is an emulation-prevention byte
            // and is skipped whole. pos > 15 guarantees that two earlier bytes exist.
            if (pos > 15 && bitIndex == 0 &&
                nalu[byteIndex - 2] == 0 && nalu[byteIndex - 1] == 0 && nalu[byteIndex] == 3)
                pos += 8;
        }

        /// <summary>
        /// Reads n bits MSB-first. n = 0 returns 0 without moving the cursor, and n above 32 would
        /// shift out the earliest bits.
        /// </summary>
        private static uint Read(ReadOnlySpan<byte> nalu, ref int pos, int n)
        {
            uint value = 0;
            while (n > 0)
            {
                uint bit = GetCurrentBit(nalu, pos);
                value <<= 1;
                value |= bit;
                n--;

                AdvanceBit(nalu, ref pos);
            }

            return value;
        }

        private static uint ReadExpGol(ReadOnlySpan<byte> nalu, ref int pos)
        {
            // Starts at 1 so the Read below takes the leading 1 plus as many bits as there were
            // zeros. Example: 00111 has two zeros, so the count is 3, Read gives 111 = 7, and the
            // result is 6.
            int leadingZeroCount = 1;
            uint bit = GetCurrentBit(nalu, pos);
            for (; bit == 0; bit = GetCurrentBit(nalu, pos))
            {
                leadingZeroCount++;
                AdvanceBit(nalu, ref pos);
            }

            // Above 32 bits the value would not fit a uint.
            if (leadingZeroCount > 32)
                throw new FormatException("Code too long.");

            return Read(nalu, ref pos, leadingZeroCount) - 1;
        }

        private static int ReadSignedExpGol(ReadOnlySpan<byte> nalu, ref int pos)
        {
            uint codeNum = ReadExpGol(nalu, ref pos);
            // Maps codeNum 0→0, 1→1, 2→-1, 3→2, 4→-2.
            return (codeNum & 1) == 1 ? (int)((codeNum + 1) / 2) : -(int)(codeNum / 2);
        }

        /// <summary>
        /// Returns the value v+1 with a length of 2*bits-1, so Append's left shift supplies the
        /// leading zeros. Example: v = 4 gives 101 in 3 bits and a length of 5, written as 00101.
        /// </summary>
        private static (uint, int) ToExpGol(uint v)
        {
            int bitLength = 0;
            for (uint temp = v + 1; temp != 0; temp >>= 1)
                bitLength++;

            int codeLength = 2 * bitLength - 1;

            return (v + 1, codeLength);
        }

        /// <summary>
        /// code is ORed in without masking, so it must fit in codeLength bits, and the total length
        /// must stay within 64.
        /// </summary>
        private static void Append(ref ulong vui, ref int vuiLength, ulong code, int codeLength)
        {
            vui <<= codeLength;
            vui |= code;
            vuiLength += codeLength;
        }
    }
}
