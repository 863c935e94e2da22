/*
 * A disposable token whose Dispose hands itself back to the owner's EndHardwareSetup; its ToString
 * reveals nothing.
 */
namespace RenvaTor.Runtime.Core;internal sealed class SessionHardwareSetupLease
 (SessionAuthority owner):IDisposable{public void Dispose()=>owner.EndHardwareSetup(this);
 public override string ToString()=>"SessionHardwareSetupLease(redacted)";}
