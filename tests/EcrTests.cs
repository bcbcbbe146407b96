/*
 * Drives the ECR channel end to end through the shared running program, dropping JSON requests and
 * reading the responses. The checks cover response codes, echoed action and command codes,
 * reference and amount formatting, voids by trace number, and settlement and batch counters. They
 * also cover requests that fail. A few checks start their own program instance to get dev mode, an
 * unplugged terminal or a log that cannot be written.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Pritebex.Printing.Tests
{
    /// <summary>
    /// All classes in the "program" collection share one running instance, so the card file, batch
    /// counters and request numbering carry over from one check to the next.
    /// </summary>
    [Collection("program")]
    public class EcrTests
    {
        readonly RunningProgram program;

        public EcrTests(RunningProgram program)
        {
            this.program = program;
        }

        /// <summary>
        /// Six date digits followed by seq, padded with zeros to 16 characters: with seq "4321"
        /// that is ten characters, so six zeros go in front.
        /// </summary>
        static string EcrRef(string seq)
        {
            return (DateTime.Now.ToString("yyMMdd") + seq).PadLeft(16, '0');
        }

        // EDC sale and refund, EDC EPS sale, CUP sale and refund; a 4-digit seq takes the ECR
        // reference past Int32.
        [Theory]
        [InlineData("0", 12)]
        [InlineData("2", 7)]
        [InlineData("5", 30)]
        [InlineData("a", 45)]
        [InlineData("l", 8)]
        public void SaleAndRefund_AreApprovedWithTheReferenceAndAmountOfTheRequest(string service, int amount)
        {
            // The request uses single quotes and unquoted names, which Newtonsoft's JSON parsing
            // accepts.
            JObject response = program.Ecr("{service:'" + service + "',actionCode:'S" + service + "',amount:" + amount + ",seq:'4321'}");

            Assert.Equal("1", (string)response["responseCode"]);
            Assert.Equal(EcrRef("4321"), (string)response["detailInObject"]["ECR_Ref"]);
            // The amount comes back as cents in 12 digits: 12 gives 1200, which becomes
            // "000000001200".
            Assert.Equal((amount * 100).ToString("000000000000"), (string)response["detailInObject"]["Amount"]);
            Assert.Equal(service, (string)response["commandCode"]);
            // Connect2ECR keeps seq for the services of the sale case; the CUP refund reads it directly.
            Assert.Equal(service == "l" ? null : "4321", (string)response["seq"]);
            Assert.Equal("S" + service, (string)response["actionCode"]);
        }

        // EDC EPS void of an EPS sale and CUP void of a CUP sale, by trace number.
        [Theory]
        [InlineData("5", "3")]
        [InlineData("a", "d")]
        public void Void_OfAnIssuedTraceNumber_IsApprovedForThatSale(string sale, string service)
        {
            // The trace number is taken from a real sale's response, so the void refers to a
            // number the terminal has actually issued.
            string trace = (string)program.Ecr("{service:'" + sale + "',actionCode:'V1',amount:5,seq:'77'}")["detailInObject"]["Trace_Number"];

            JObject response = program.Ecr("{service:'" + service + "',actionCode:'V2',traceNumber:'" + trace + "'}");

            Assert.Equal("1", (string)response["responseCode"]);
            Assert.Equal(trace, (string)response["detailInObject"]["Trace_Number"]);
            // The void's reply carries the reference built from the sale's seq "77", even though
            // the void request holds no seq.
            Assert.Equal(EcrRef("77"), (string)response["detailInObject"]["ECR_Ref"]);
            Assert.Equal(service, (string)response["commandCode"]);
            Assert.Equal("V2", (string)response["actionCode"]);
        }

        [Fact]
        public void Void_OfATraceNumberNeverIssued_IsDeclinedWithTheReply()
        {
            JObject response = program.Ecr("{service:'d',actionCode:'D1',traceNumber:'999999'}");

            Assert.Equal("0", (string)response["responseCode"]);
            // For a declined reply only the raw detail string is checked, two characters at offset
            // 41, and no parsed detailInObject is expected.
            Assert.Equal("12", ((string)response["detail"]).Substring(41, 2));
            Assert.Null(response["detailInObject"]);
        }

        // EDC and CUP settlement, CUP batch number and trace, EDC sales total.
        [Fact]
        public void SettlementBatchTraceAndSalesTotal_TellTheTerminalsBatch()
        {
            JObject settlement = program.Ecr("{service:'@',actionCode:'T1'}");
            Assert.Equal("1", (string)settlement["responseCode"]);
            Assert.Equal("00", (string)settlement["detailInObject"]["Resp_Code"]);
            // The batch number is the detail without its leading command letter.
            string batch = ((string)program.Ecr("{service:'g',actionCode:'T2'}")["detail"]).Substring(1);

            string trace = (string)program.Ecr("{service:'0',actionCode:'T3',amount:21,seq:'5'}")["detailInObject"]["Trace_Number"];
            JObject total = program.Ecr("{service:'?',actionCode:'T4'}");
            JObject lastTrace = program.Ecr("{service:'j',actionCode:'T5'}");
            program.Ecr("{service:'f',actionCode:'T6'}");
            JObject nextBatch = program.Ecr("{service:'g',actionCode:'T7'}");

            Assert.Equal("1", (string)total["responseCode"]);
            // After the settlement, the only sale counted is the 21 one: '?', then "001", then
            // 2100 cents in 12 digits.
            Assert.Equal("?001000000002100", (string)total["detail"]);
            Assert.Equal("T4", (string)total["actionCode"]);
            Assert.Equal("j" + trace, (string)lastTrace["detail"]);
            // The 'f' request runs between the two batch queries, and the second batch must be one
            // higher, so "000041" becomes "g000042".
            Assert.Equal("g" + (int.Parse(batch) + 1).ToString("000000"), (string)nextBatch["detail"]);
        }

        [Fact]
        public void UnknownService_GetsAFailureResponse()
        {
            JObject response = program.Ecr("{service:'Z',actionCode:'U1'}");

            Assert.Equal("0", (string)response["responseCode"]);
            Assert.Equal("U1", (string)response["actionCode"]);
        }

        // A malformed file, a request without a service, an amount that is not a whole number.
        [Theory]
        [InlineData("{")]
        [InlineData("{actionCode:'B1'}")]
        [InlineData("{service:'0',actionCode:'B2',amount:'12.50',seq:'1'}")]
        public void RequestThatFails_LeavesTheChannelFreeForTheNext(string request)
        {
            // Each bad request is logged as an exception before the valid one is sent, so the
            // valid one cannot be queued behind it.
            program.DropFailing("ecr\\till1\\req", "bad", request);

            // A valid request that is approved afterwards shows the failed one left the channel
            // usable.
            Assert.Equal("1", (string)program.Ecr("{service:'0',actionCode:'B3',amount:12,seq:'1'}")["responseCode"]);
        }

        [Fact]
        public void UnpluggedTerminal_GetsAFailureResponseAfterTheTimeout()
        {
            // Not in dev mode, with ECR_UNPLUGGED set. The config written by RunningProgram sets
            // ecr_Timeout to 3.
            using (RunningProgram unplugged = new RunningProgram(false, true))
            {
                JObject response = unplugged.Ecr("{service:'0',actionCode:'P1',amount:12,seq:'1'}");

                Assert.Equal("0", (string)response["responseCode"]);
                Assert.Equal("P1", (string)response["actionCode"]);
                // A second request that still gets its own answer shows the timeout did not leave
                // the channel stuck.
                Assert.Equal("P2", (string)unplugged.Ecr("{service:'g',actionCode:'P2'}")["actionCode"]);
            }
        }

        [Fact]
        public void LogThatCannotBeWritten_StopsNoRequest()
        {
            using (RunningProgram blocked = new RunningProgram())
            {
                // The constructor has already waited for the init line, so the log exists here. A
                // directory with the same name then stops it from being opened as a file.
                File.Delete(blocked.LogFile);
                Directory.CreateDirectory(blocked.LogFile);

                Assert.Equal("1", (string)blocked.Ecr("{service:'0',actionCode:'L1',amount:12,seq:'1'}")["responseCode"]);
            }
        }

        [Fact]
        public void IsDev_ForcesEveryAmountToOneCent()
        {
            // isDev true is written into the config as the isDev setting.
            using (RunningProgram dev = new RunningProgram(true))
            {
                JObject response = dev.Ecr("{service:'0',actionCode:'I1',amount:12,seq:'1'}");

                Assert.Equal("000000000001", (string)response["detailInObject"]["Amount"]);
            }
        }
    }
}
