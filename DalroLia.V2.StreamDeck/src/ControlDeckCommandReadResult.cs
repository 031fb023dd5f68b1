/*
 * Wraps either a gate validation outcome or a read failure in one result type. A null validation
 * counts as rejected with code "invalid", and a null reject code becomes "read-failed".
 */
namespace DalroLia.V2.StreamDeck {
    /// <summary>De gelezen en streng gevalideerde Control Deck-opdracht.</summary>
    public sealed class ControlDeckCommandReadResult {
        public bool Accepted { get; private set; }
        public string FailureCode { get; private set; }
        public ControlDeckCommandEnvelope Command { get; private set; }
        /// <summary>
        /// Command is copied as given, without being checked against Accepted.
        /// </summary>
        public static ControlDeckCommandReadResult FromValidation(ControlDeckValidationResult validation) {
            return new ControlDeckCommandReadResult {
                Accepted = validation != null && validation.Accepted,
                FailureCode = validation == null ? "invalid" : validation.FailureCode,
                Command = validation == null ? null : validation.Command
            };
        }
        public static ControlDeckCommandReadResult Reject(string failureCode) {
            return new ControlDeckCommandReadResult {
                Accepted = false,
                FailureCode = failureCode ?? "read-failed",
                Command = null
            };
        }
    }
}
