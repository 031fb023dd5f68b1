/*
 * Publishes practice preparation values under the "DalroLia.Team.Plan." prefix in the shared
 * values dictionary. Every listed key is removed first and then rewritten from the automatic data.
 * Numeric basis and range keys are written only when known, so a stale number never outlives its
 * data.
 */
using System;using System.Collections.Generic;using System.Globalization;
namespace DalroLia.V2.TeamPitwall.Preview{
internal static class PlannerPracticePreparation{
 internal static readonly string[] Fields=new string[]{"PracticePreparationActive","PracticePreparationIdentityKnown","PracticePreparationSamples","PracticePreparationCollectionStatus","PracticePreparationConfidence","PracticePreparationFuelBasisKnown","PracticePreparationFuelBasisPerLap","PracticePreparationEnergyBasisKnown","PracticePreparationEnergyBasisPerLap","PracticePreparationPaceBasisKnown","PracticePreparationPaceBasisSeconds","PracticePreparationRangeKnown","PracticePreparationRangeLaps","PracticePreparationConditions"};
 internal static void Publish(IDictionary<string,object> values,NativePlanAutomaticData data,double fuelRange,double energyRange){
  string p="DalroLia.Team.Plan.";foreach(string name in Fields)values.Remove(p+name);
  // Publishing is active only for fresh telemetry in a known session that is not a race, is not
  // finished, and that the tracker treats as practice. Identity counts only when publishing is
  // active.
  bool active=data.TelemetryFresh&&data.SessionKnown&&!data.RaceSession&&!data.RaceFinished&&PracticeLapTracker.IsPractice(data.SessionType);bool knownIdentity=active&&data.PracticePreparationIdentityKnown;
  values[p+"PracticePreparationActive"]=active;values[p+"PracticePreparationIdentityKnown"]=knownIdentity;values[p+"PracticePreparationSamples"]=knownIdentity?Math.Max(0,data.PracticeLearningSamples):0;
  // When identity is known, a null collection status falls back to the default text.
  string status=knownIdentity?data.PracticeCollectionStatus??"PRACTICE: RONDES WORDEN GEMETEN":"LOKALE RIJDATA NIET BEVESTIGD";
  // Longer text is cut to 117 characters plus "...", which gives 120 in total.
  values[p+"PracticePreparationCollectionStatus"]=status.Length>120?status.Substring(0,117)+"...":status;
  // A basis is published only after at least 3 learning samples.
  bool trustedBasis=knownIdentity&&data.PracticeLearningSamples>=3;
  bool fuelKnown=PublishNumber(values,"FuelBasisPerLap",trustedBasis,data.PracticeBasisFuelPerLap,.01,100),energyKnown=PublishNumber(values,"EnergyBasisPerLap",trustedBasis,data.PracticeBasisEnergyPerLap,.01,100),paceKnown=PublishNumber(values,"PaceBasisSeconds",trustedBasis,data.PracticeReferenceLapSeconds,30,900);
  values[p+"PracticePreparationFuelBasisKnown"]=fuelKnown;values[p+"PracticePreparationEnergyBasisKnown"]=energyKnown;values[p+"PracticePreparationPaceBasisKnown"]=paceKnown;
  // Confidence reads "LAAG" once any basis is known and "INMETEN" otherwise.
  values[p+"PracticePreparationConfidence"]=fuelKnown||energyKnown||paceKnown?"LAAG":"INMETEN";
  bool rangeKnown=knownIdentity&&PracticeLapTracker.Finite(fuelRange)&&fuelRange>=0&&PracticeLapTracker.Finite(energyRange)&&energyRange>=0;values[p+"PracticePreparationRangeKnown"]=rangeKnown;
  // Range laps are the floor of the smaller range, minus one, clamped at 0. For example, fuel 12.7
  // and energy 9.4 give floor 9, so 8 laps.
  if(rangeKnown)values[p+"PracticePreparationRangeLaps"]=Math.Max(0,Math.Floor(Math.Min(fuelRange,energyRange))-1);
  int rain=knownIdentity&&data.WeatherObservationFresh?PracticeLapTracker.RainState(data.ObservedRainPercent,data.ObservedRainDetected):-1;bool surface=knownIdentity&&data.WeatherObservationFresh&&PracticeLapTracker.ValidSurface(data.ObservedAverageWetnessRaw,data.ObservedMaximumWetnessRaw);
  // Rain state 1 wins. A rain state of 0 needs a valid surface reading, and the maximum wetness
  // then chooses between "DROOG" and "BAANVOCHT".
  values[p+"PracticePreparationConditions"]=rain==1?"REGEN":rain==0&&surface?data.ObservedMaximumWetnessRaw==0?"DROOG":"BAANVOCHT":"WEER ONBEKEND";
 }
 /// <summary>
 /// The value is written only if it is eligible, finite and within the range from min to max.
 /// </summary>
 private static bool PublishNumber(IDictionary<string,object> values,string name,bool eligible,double value,double min,double max){bool known=eligible&&PracticeLapTracker.Finite(value)&&value>=min&&value<=max;if(known)values["DalroLia.Team.Plan."+"PracticePreparation"+name]=value;return known;}
}}
