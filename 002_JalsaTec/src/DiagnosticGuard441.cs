/*
 * Runs report, returning true, or on exception passes it to failure and returns false.
 */
using System;

namespace JalsaTec {
internal static class DiagnosticGuard441 {
 internal static bool Run(Action report, Action<Exception> failure){
  try{ report(); return true; }
  catch(Exception exception){ try{ failure?.Invoke(exception);}catch{} return false; }
 }
}
}
