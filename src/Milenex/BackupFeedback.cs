/*
 * Shares backup progress between callers: Set stores it under a lock, Text formats it, and Percent
 * reads a percentage back out of text.
 */
using System;
using System.Text.RegularExpressions;
namespace Milenex {
internal static class BackupFeedback{ static readonly object gate=new object();
 internal static string Message="", ScanState=""; internal static long Done,Total; internal static bool Scanning;
 internal static void Set(string message,long done=0,long total=0){lock(gate){Message=message;Done=done;Total=total;}}
 /// <summary>
 /// The percent part appears only when Total is above zero and is capped at 100, so Done=3 and
 /// Total=8 give "37.5%".
 /// </summary>
 internal static string Text{get{lock(gate)return Message+(Total>0?" · "+Math.Min(100,100.0*Done/Total).ToString("0.0",System.Globalization.CultureInfo.InvariantCulture)+"%":"");}}
 /// <summary>
 /// Returns -1 when no number comes before a percent sign, and "37,5%" gives 37.
 /// </summary>
 internal static int Percent(string text){var m=Regex.Match(text??"","(\\d+(?:[.,]\\d+)?)%");double v;return m.Success&&double.TryParse(m.Groups[1].Value.Replace(',','.'),System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out v)?(int)Math.Max(0,Math.Min(100,v)):-1;}
}}
