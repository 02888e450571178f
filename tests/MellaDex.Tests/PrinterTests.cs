/*
 * Tests the Synergy protocol's framing, checksum, resend and sequence rules, the decoding of the
 * six status bytes, and tax-group mapping, all against a ScriptedPort that answers each written
 * frame in memory. Each test builds its own port and protocol, so no sequence state carries from
 * one test to the next.
 */
using MellaDex.Models;
using MellaDex.Printer;
using MellaDex.Printer.Pf;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace MellaDex.Tests;

public class PrinterTests
{
    /// <summary>
    /// Answers 0x4A, the command GetStatus sends, with "ok"; commands without a handler get empty
    /// data.
    /// </summary>
    private static (ScriptedPort, SynergyProtocol) Protocol()
    {
        var port = new ScriptedPort();
        port.Handlers[0x4A] = _ => "ok";
        return (port, new SynergyProtocol(port));
    }

    [Fact]
    public void Frame_CarriesLengthSequenceCommandDataAndNibbleEncodedChecksum()
    {
        var frame = SynergyProtocol.BuildFrame(0x4A, new byte[] { 0x31, 0x32, 0x33 }, 0x21);
        // len = 3 + 4 + 0x20 = 0x27; sum = 0x27 + 0x21 + 0x4A + 0x31 + 0x32 + 0x33 + 0x05 = 0x012D
        Assert.Equal(new byte[] { 0x01, 0x27, 0x21, 0x4A, 0x31, 0x32, 0x33, 0x05, 0x30, 0x31, 0x32, 0x3D, 0x03 }, frame);
        // Each BCC byte is one nibble plus 0x30, most significant first: 0x30, 0x31, 0x32, 0x3D
        // give 0, 1, 2, 0xD, which is 0x012D.
        Assert.Equal(0x012D, SynergyProtocol.DecodeBcc(frame[8], frame[9], frame[10], frame[11]));
    }

    [Fact]
    public void Nak_ResendsTheSameFrame_AndSequenceAdvancesOnlyOnAnAnswer()
    {
        var (port, protocol) = Protocol();
        // Two NAKs make the first command go out three times; the second command carries sequence
        // 0x21 because only the answered frame advanced it from 0x20.
        port.NakNext = 2;
        var first = protocol.WriteCommand(0x4A, "");
        var second = protocol.WriteCommand(0x4A, "");

        Assert.Equal(1, first.ResultStatus);
        Assert.Equal("ok", first.Data);
        Assert.Equal(4, port.Written.Count);
        Assert.Equal(port.Written[0], port.Written[2]);
        Assert.Equal(0x20, port.Written[2][2]);
        Assert.Equal(0x21, port.Written[3][2]);
        Assert.Equal(1, second.ResultStatus);
    }

    [Fact]
    public void Nak_OnEveryAttempt_GivesResultStatusTwo()
    {
        var (port, protocol) = Protocol();
        // The protocol stops after four writes and reports status 2.
        port.NakNext = 10;
        Assert.Equal(2, protocol.WriteCommand(0x4A, "").ResultStatus);
        Assert.Equal(4, port.Written.Count);
    }

    [Fact]
    public void StaleFrames_AreSkipped_UntilTheAnswerWithTheFrameSequence()
    {
        var (port, protocol) = Protocol();
        // A well-formed reply with sequence 0x55, not the frame's 0x20, arrives first and has to
        // be passed over.
        port.Before.Enqueue(ScriptedPort.Reply(0x55, 0x4A, "stale", new byte[6]));
        var result = protocol.WriteCommand(0x4A, "");
        Assert.Equal("ok", result.Data);
    }

    [Fact]
    public void TruncatedAnswer_IsNotTakenAsTheAnswer_AndTheSameFrameIsResent()
    {
        var (port, protocol) = Protocol();
        // The length byte 0x2A promises more bytes than arrive before the closing 0x03.
        port.Before.Enqueue(new byte[] { 0x01, 0x2A, 0x20, 0x03 });
        var result = protocol.WriteCommand(0x4A, "");
        Assert.Equal("ok", result.Data);
        Assert.Equal(2, port.Written.Count);
        Assert.Equal(port.Written[0], port.Written[1]);
    }

    [Fact]
    public void Status_FlagsComeFromTheirBits_AndShortInputIsPadded()
    {
        var s = PfPrinterStatus.Parse(new byte[] { 0x00, 0x08, 0x09, 0x00, 0x10, 0x08 });
        Assert.True(s.IsStornoOpen);
        Assert.True(s.IsReceiptOpen);
        Assert.True(s.NoPaper);
        Assert.False(s.HasPaper);
        Assert.True(s.IsFmFull);
        Assert.True(s.HasFatalError);
        Assert.True(s.IsFiscalized);
        Assert.True(s.IsFmFormatted);
        // IsFmFormatted is set while its bit is clear, as Parse(null) below shows, so 0x02 in byte
        // 5 turns it off.
        Assert.False(PfPrinterStatus.Parse(new byte[] { 0, 0, 0, 0, 0, 0x02 }).IsFmFormatted);
        Assert.Contains("NoPaper", s.ToString());

        // A single 0x01 is zero-padded to six bytes, and bit 0 of byte 0 reads as SyntaxError.
        var empty = PfPrinterStatus.Parse(new byte[] { 0x01 });
        Assert.Equal(6, empty.RawBytes.Length);
        Assert.True(empty.SyntaxError);
        Assert.True(empty.HasPaper);
        Assert.False(empty.HasFatalError);
        Assert.Equal("IsFmFormatted", PfPrinterStatus.Parse(null!).ToString());
    }

    [Fact]
    public void OnlyGeneralSyntaxInvalidAndNotAllowedFlags_RejectACommand()
    {
        var (port, protocol) = Protocol();
        var printer = new PfPrinter(NullLogger<PfPrinter>.Instance, Options.Create(new AgentConfig()), protocol);

        // Each (byte, bit) pair sets one status bit alone, and every one must make GetStatus throw
        // with the command and the parsed status.
        foreach (var (b, bit) in new[] { (0, 5), (0, 0), (0, 1), (1, 1) })
        {
            port.Status = new byte[6];
            port.Status[b] = (byte)(1 << bit);
            var ex = Assert.Throws<FiscalPrinterException>(() => printer.GetStatus());
            Assert.Equal(0x4A, ex.Command);
            Assert.NotNull(ex.Status);
        }

        // Cover-open and no-paper bits are reported without rejecting the command.
        port.Status = new byte[] { 0, 0x20, 0x01, 0, 0, 0 }; // cover open, no paper
        Assert.True(printer.GetStatus().IsCoverOpen);
    }

    [Fact]
    public void TaxGroups_MapLatinAndCyrillicLettersToCp1251_AndRefuseOthers()
    {
        // 0xC0 to 0xC3 are CP1251's Cyrillic А to Г, so Latin "A" and lowercase "v" land on the
        // same groups as А and В, while "D" is refused.
        Assert.Equal(0xC0, TaxGroupMapper.GetTaxGroupByte("A"));
        Assert.Equal(0xC1, TaxGroupMapper.GetTaxGroupByte("Б"));
        Assert.Equal(0xC2, TaxGroupMapper.GetTaxGroupByte("v"));
        Assert.Equal(0xC3, TaxGroupMapper.GetTaxGroupByte("Г"));
        Assert.Throws<FiscalPrinterException>(() => TaxGroupMapper.GetTaxGroupByte("D"));
        // Each Cyrillic letter is one CP1251 byte, so a 3-byte limit keeps "Сок".
        Assert.Equal("Сок", TaxGroupMapper.TruncateToCp1251Bytes("Сок од јаболко", 3));
    }
}
