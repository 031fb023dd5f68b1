/*
 * Checks whether telemetry rows, each a dictionary with time, speed and distance, form a complete
 * and dense sample of one lap between the given start and end times. The checks run in order and
 * stop at the first failure, returning a verdict text; passing them gives no advice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using DalroLia.V2.Contracts;

namespace DalroLia.V2.Debrief {
    public static class LmuLapSampleQuality {
        public static string Describe(object[] rows,double lapStartSeconds,double lapEndSeconds){
            double duration=lapEndSeconds-lapStartSeconds;
            // Only 20 to 6000 rows and a lap of 20 to 600 s are accepted.
            if(rows==null||rows.Length<20||rows.Length>6000||!Finite(lapStartSeconds)||lapStartSeconds<0||!Finite(duration)||duration<20||duration>600)return"Geen begrensde, volledige 10 Hz-meetreeks.";
            // At least 9 rows per second are required; for example, a 90 s lap needs 810 rows.
            if(rows.Length<duration*9.0)return"Te weinig 10 Hz-metingen voor deze ronde.";
            double previousTime=double.NaN,previousDistance=double.NaN;
            for(int i=0;i<rows.Length;i++){
                // A row that is not such a dictionary reads as NaN and fails the next check.
                var row=rows[i] as Dictionary<string,object>;
                double time=Read(row,"time"),speed=Read(row,"speed"),distance=Read(row,"distance");
                if(!Finite(time)||time<0||!Finite(speed)||speed<0||speed>500||!Finite(distance)||distance<0||distance>30000)return"Ongeldige tijd, snelheid of afstand in de meetreeks.";
                // Time must rise strictly, while distance may dip by up to 0.5.
                if(i>0&&(time<=previousTime||distance<previousDistance-0.5))return"Tijd of rondeafstand loopt niet betrouwbaar op.";
                if(i>0&&time-previousTime>0.25)return"Meetgat groter dan 0,25 s; baanvakvergelijking geweigerd.";
                previousTime=time;previousDistance=distance;
            }
            double firstTime=Read(rows[0] as Dictionary<string,object>,"time");
            // The first row must lie within 0.01 s before to 0.25 s after the start, and the last
            // row strictly before the end and at most 0.25 s short of it.
            if(firstTime<lapStartSeconds-0.01||firstTime-lapStartSeconds>0.25||previousTime>=lapEndSeconds||lapEndSeconds-previousTime>0.25)return"Begin of einde van de ronde ontbreekt in de meetreeks.";
            return rows.Length.ToString(CultureInfo.InvariantCulture)+" echte 10 Hz-metingen gecontroleerd; nog geen schone ronde of rijadvies.";
        }
        /// <summary>
        /// Values are parsed through their invariant string form, so both numbers and numeric
        /// strings are read; anything else gives NaN.
        /// </summary>
        static double Read(IDictionary<string,object> row,string key){object value;double parsed;if(row==null||!row.TryGetValue(key,out value)||value==null||!double.TryParse(Convert.ToString(value,CultureInfo.InvariantCulture),NumberStyles.Float,CultureInfo.InvariantCulture,out parsed))return double.NaN;return parsed;}
        static bool Finite(double value){return !double.IsNaN(value)&&!double.IsInfinity(value);}
    }
}
