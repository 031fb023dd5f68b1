/*
 * Runs a plan worker inside its own AppDomain and exposes it through a lock-guarded proxy. Start
 * builds and starts that domain's worker, Stop tears it down, and the query and queue members
 * forward to whichever worker is current.
 */
using System;
using System.IO;
using System.Threading;
using DalroLia.V2.Contracts;
using DalroLia.V2.TeamPitwall.Protocol;
namespace DalroLia.V2.TeamPitwall.Transport.Preview{public sealed class NativePlanReader{readonly object sync=new object();AppDomain domain;INativePlanWorker worker;public string Packet{get{lock(sync)return worker==null?null:worker.Packet;}}
/// <summary>
/// With no worker, Status gives a fixed not-connected message and Running is false; the lock keeps
/// Stop from clearing the worker mid-call.
/// </summary>
public string Status{get{lock(sync)return worker==null?"Stintplan niet verbonden":worker.Status;}}public bool Running{get{lock(sync)return worker!=null&&worker.Running;}}
/// <summary>
/// Each Queue method returns false when no worker exists, otherwise the worker's own answer.
/// </summary>
public bool QueueEdit(string action,int index){lock(sync)return worker!=null&&worker.QueueEdit(action,index);}
public bool QueueProposal(long expectedRevision,int currentIndex,int suggestedStops,int suggestedMinutes,int suggestedPitSeconds,string suggestedDriver,string suggestedTyres){lock(sync)return worker!=null&&worker.QueueProposal(expectedRevision,currentIndex,suggestedStops,suggestedMinutes,suggestedPitSeconds,suggestedDriver,suggestedTyres);}
public bool QueueAutomaticPitEstimate(long expectedRevision,int completedStintIndex,int estimatedPitSeconds,int sampleCount){lock(sync)return worker!=null&&worker.QueueAutomaticPitEstimate(expectedRevision,completedStintIndex,estimatedPitSeconds,sampleCount);}
/// <summary>
/// Stop runs before taking the lock, since Stop takes it itself. The fields are set only after the
/// worker starts; on failure the new domain is unloaded on the thread pool and the exception
/// rethrown.
/// </summary>
public bool QueueFinishReset(long expectedRevision){lock(sync)return worker!=null&&worker.QueueFinishReset(expectedRevision);} public void Start(string eventId,string teamId,string role,string token,string plannerToken,DateTime expires,string memberId=null,string memberName=null){Stop();lock(sync){string nonce=Guid.NewGuid().ToString("N");var setup=new AppDomainSetup{ApplicationBase=Path.GetDirectoryName(typeof(ModuleTeamLeaderboardSnapshot).Assembly.Location)};var created=AppDomain.CreateDomain("DalroLia.Plan."+nonce,null,setup);try{created.SetData("DalroLia.PlanNonce",nonce);var reader=(INativePlanWorker)created.CreateInstanceFromAndUnwrap(typeof(NativePlanWorker).Assembly.Location,typeof(NativePlanWorker).FullName);reader.Initialize(nonce);reader.Start(eventId,teamId,role,token,plannerToken,expires,memberId,memberName);domain=created;worker=reader;}catch{ThreadPool.QueueUserWorkItem(_=>AppDomain.Unload(created));throw;}}}
/// <summary>
/// The fields are cleared even if the worker's Stop throws. The unload is queued after the lock is
/// released, and an already-unloaded domain is ignored.
/// </summary>
public void Stop(){AppDomain old=null;try{lock(sync){try{if(worker!=null)worker.Stop();}finally{worker=null;old=domain;domain=null;}}}finally{if(old!=null)ThreadPool.QueueUserWorkItem(_=>{try{AppDomain.Unload(old);}catch(AppDomainUnloadedException){}});}}}}
