/*
 * Plain data holders for practice learning: a per-lap input with raw readings, a per-lap sample
 * with the derived per-lap values, and a snapshot of the learned pace, fuel and energy basis. The
 * numeric fields of the input and the snapshot start as NaN until they are set, and the snapshot
 * also starts with a default status text.
 */
using System;using System.Collections.Generic;using System.Globalization;
namespace DalroLia.V2.TeamPitwall.Preview{
internal sealed class PracticeLapInput{internal DateTime Utc;internal string Identity;internal bool Eligible,QualityKnown,LapValid,InPit,SafetyCar;internal string QualityBlocker;internal int Lap;internal double Damage=double.NaN,LastLapSeconds=double.NaN,Fuel=double.NaN,Energy=double.NaN,TyreRemaining=double.NaN,FuelFactor=double.NaN,TyreFactor=double.NaN,Rain=double.NaN,AverageWetness=double.NaN,MaximumWetness=double.NaN,RoadCelsius=double.NaN;internal bool? RainDetected;}
/// <summary>
/// The recording time is kept as UTC ticks in a long rather than as a DateTime.
/// </summary>
internal sealed class PracticeLapSample{public int Lap{get;set;}public double LapSeconds{get;set;}public double FuelUsed{get;set;}public double EnergyUsed{get;set;}public double TyreWear{get;set;}public double FuelFactor{get;set;}public double TyreFactor{get;set;}public double Rain{get;set;}public bool? RainDetected{get;set;}public bool SurfaceKnown{get;set;}public double AverageWetness{get;set;}public double MaximumWetness{get;set;}public bool RoadKnown{get;set;}public double RoadCelsius{get;set;}public long RecordedUtcTicks{get;set;}}
internal sealed class PracticeLearningSnapshot{internal int Samples;internal double Pace=double.NaN,Fuel=double.NaN,Energy=double.NaN;internal string Status="PRACTICE: NOG GEEN PASSENDE BASIS";}
}
