/*
 * Drives the Octopus channel through the shared program. The card is simulated by the text file
 * the program is pointed at through OCTOPUS_CARD, which holds a card number and a value in cents.
 * The checks cover deducts, the insufficient-value failure, cancelling a deduct that is waiting
 * for a card, ECR requests served during that wait, and malformed and unknown requests.
 */
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Pritebex.Printing.Tests
{
    [Collection("program")]
    public class OctopusTests
    {
        readonly RunningProgram program;

        public OctopusTests(RunningProgram program)
        {
            this.program = program;
        }

        [Fact]
        public void Deduct_TakesEachAmountFromTheCard()
        {
            // 10000 cents is 100.00. Taking 12.5 leaves 87.5, taking 3 more leaves 84.5, and the
            // file then reads 8450.
            File.WriteAllText(program.CardFile, "8001234567 10000");

            JObject first = program.Octopus("Deduct", "{service:'Deduct',actionCode:'D1',amount:'12.5'}");
            JObject second = program.Octopus("Deduct", "{service:'Deduct',actionCode:'D2',amount:'3'}");

            Assert.Equal("SUCCESS", (string)first["result"]);
            Assert.Equal("D1", (string)first["actionCode"]);
            Assert.Equal("8001234567", (string)first["cardNo"]);
            Assert.Equal(12.5m, (decimal)first["amount"]);
            Assert.Equal(87.5m, (decimal)first["remain"]);
            Assert.Equal(84.5m, (decimal)second["remain"]);
            Assert.Equal("8001234567 8450", File.ReadAllText(program.CardFile).Trim());
        }

        [Fact]
        public void Deduct_WithTooLittleValue_FailsWithTheAlertInTheConfiguredLanguage()
        {
            // 100 cents is 1.00, less than the 5 asked for, so the file must stay unchanged.
            File.WriteAllText(program.CardFile, "8001234567 100");

            JObject response = program.Octopus("Deduct", "{service:'Deduct',actionCode:'F1',amount:'5'}");

            Assert.Equal("FAIL", (string)response["result"]);
            // The text is English because the config sets octopus_alert_msg_lang to 1.
            Assert.Equal("Insufficient value", (string)response["msg"]);
            Assert.Equal("8001234567 100", File.ReadAllText(program.CardFile).Trim());
        }

        void StartDeductWaitingForACard()
        {
            // With no card file the reader answers no card, and the deduct keeps retrying and
            // logging the alert.
            File.Delete(program.CardFile);
            // Alerts are counted first, so alerts left in the log by earlier checks do not satisfy
            // the wait.
            int alerts = Alerts();
            // Nothing waits for a response here, because the deduct writes none while it is still
            // waiting for a card.
            program.Octopus("Deduct", "{service:'Deduct',actionCode:'W1',amount:'2'}", false);
            program.WaitFor(() => Alerts() > alerts, "the no-card alert");
        }

        int Alerts()
        {
            return Regex.Matches(program.Log(), "Please place the card on the reader").Count;
        }

        void Cancel()
        {
            JObject cancel = program.Octopus("CancelIncomp", "{service:'CancelIncomp',actionCode:'C1'}");
            Assert.Equal("SUCCESS", (string)cancel["result"]);
            Assert.Equal("C1", (string)cancel["actionCode"]);
            // The deduct sees the cancel at its next half-second try.
            Thread.Sleep(1000);
        }

        [Fact]
        public void CancelIncomp_EndsADeductWaitingForACard()
        {
            StartDeductWaitingForACard();

            Cancel();

            // A fresh card and a new deduct that succeeds show the cancelled deduct no longer
            // holds the reader.
            File.WriteAllText(program.CardFile, "8001234567 500");
            Assert.Equal("SUCCESS", (string)program.Octopus("Deduct", "{service:'Deduct',actionCode:'L1',amount:'1'}")["result"]);
        }

        [Fact]
        public void EcrRequest_IsServedWhileADeductWaits()
        {
            StartDeductWaitingForACard();

            JObject response = program.Ecr("{service:'0',actionCode:'E1',amount:3,seq:'9'}");

            Assert.Equal("1", (string)response["responseCode"]);
            // The process must still be running after the ECR reply.
            Assert.False(program.Process.HasExited);
            // Ends the waiting deduct so it does not hold the reader for later checks in the
            // shared program.
            Cancel();
        }

        [Fact]
        public void MalformedRequest_LeavesTheReaderFreeForTheNext()
        {
            program.DropFailing("octopus\\till1\\req", "Deduct", "{");

            File.WriteAllText(program.CardFile, "8001234567 500");
            Assert.Equal("SUCCESS", (string)program.Octopus("Deduct", "{service:'Deduct',actionCode:'M1',amount:'1'}")["result"]);
        }

        [Fact]
        public void UnknownService_GetsAnErrorResponse()
        {
            // "Refund" is not a ServiceType name. The reply is still expected, with result ERROR
            // and the request's actionCode.
            JObject response = program.Octopus("Refund", "{service:'Refund',actionCode:'R1'}");

            Assert.Equal("ERROR", (string)response["result"]);
            Assert.Equal("R1", (string)response["actionCode"]);
        }
    }
}
