/*
 * Plain result holders for stint balance, traffic, strategy option and scenario outputs. Each has
 * public fields whose defaults stand for a not-yet-measured state: NaN numbers, false flags, zero
 * counts and fixed status text.
 */
namespace DalroLia.V2.TeamPitwall.Preview {
	#region Result models

	/// <summary>
	/// Known stays false and the three deltas stay NaN until a producer fills them, so readers
	/// should check Known before using the numbers.
	/// </summary>
	public sealed class NativePlanStintBalanceResult {
		public bool Known;
		public bool ActionRequired;
		public int Samples;
		public string Status = "INMETEN";
		public string PaceStatus = "INMETEN";
		public string FuelStatus = "INMETEN";
		public string TyreStatus = "INMETEN";
		public double PaceDeltaSeconds = double.NaN;
		public double FuelDeltaLitres = double.NaN;
		public double TyreDeltaPercent = double.NaN;
		public string Message = "STINTBALANS WORDT INGEMETEN";
	}

	public sealed class NativePlanTrafficResult {
		public bool Known;
		public int WindowOffsetLaps;
		public int ProjectedPosition;
		public int CarsWithinFiveSeconds;
		public int PittingCars;
		public double GapAheadSeconds = double.NaN;
		public double GapBehindSeconds = double.NaN;
		public string Risk = "ONBEKEND";
		public string Confidence = "LAAG";
		public string Recommendation = "INMETEN";
		public string Message = "TRAFFIC WORDT INGEMETEN";
	}

	/// <summary>
	/// Code and Service start as empty strings rather than null. Safe starts false and Risk starts
	/// as "HOOG" until set.
	/// </summary>
	public sealed class NativePlanStrategyOption {
		public string Code = string.Empty;
		public int Stops;
		public string Service = string.Empty;
		public bool Safe;
		public double FinishSeconds = double.NaN;
		public double UncertaintySeconds = double.NaN;
		public int ConfidencePercent;
		public string Risk = "HOOG";
	}

	public sealed class NativePlanScenarioChance {
		public string Code = string.Empty;
		public double WinPercent;
		public double AverageFinishSeconds = double.NaN;
	}

	public sealed class NativePlanScenarioResult {
		public bool Known;
		public int Runs;
		public double BestWinPercent;
		public double AdvantagePercent;
		public string BestCode = string.Empty;
		public string Strength = "OPEN";
		public string Message = "RACEVERLOOPSCAN WORDT INGEMETEN";
		/// <summary>
		/// Starts as an empty array, not null, so readers can loop over it without a null check.
		/// </summary>
		public NativePlanScenarioChance[] Chances =
			new NativePlanScenarioChance[0];
	}

	#endregion
}
