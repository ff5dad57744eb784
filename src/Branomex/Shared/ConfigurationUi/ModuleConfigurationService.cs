/*
 * Serves configuration requests for one module: it reads, validates and commits candidates through
 * the delegates it is given, and answers each request with a status, a payload and a revision
 * string. A revision is the session epoch plus a counter, and a new one is issued when the
 * canonical candidate's serialized form changes, so an Apply built on an older revision is refused
 * with a conflict. Apply results are kept as receipts keyed by caller and request ID for ten
 * minutes. A repeated Apply or a Poll can then return the stored outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Branomex.Shared.ConfigurationUi
{
    internal sealed class ModuleConfigurationService
    {
        private readonly string _module;
        private readonly Func<string,ModuleConfigurationView> _read;
        private readonly Func<string,ModuleConfigurationCandidate> _canonical;
        private readonly Func<string,ModuleConfigurationCandidate> _defaults;
        private readonly Func<string,ModuleConfigurationCandidate,string> _validate;
        private readonly Action<string,ModuleConfigurationCandidate> _commit;
        private long _sequence;
        private string _epoch=Guid.NewGuid().ToString("N");
        /// <summary>
        /// Stored Apply outcome: Fingerprint is the scope, revision and payload of the request, and
        /// Response is replaced in place once the commit finishes.
        /// </summary>
        private sealed class Receipt{public DateTime Time=DateTime.MinValue;public string Fingerprint="";public UiConfigResponse Response=new UiConfigResponse();}
        private readonly Dictionary<string,Receipt> _receipts=new Dictionary<string,Receipt>();
        private readonly Dictionary<string,string> _fingerprints=new Dictionary<string,string>();
        private readonly Dictionary<string,string> _revisions=new Dictionary<string,string>();
        /// <summary>
        /// Without a canonical delegate, the candidate inside the read view serves as the canonical
        /// form.
        /// </summary>
        public ModuleConfigurationService(string module,Func<string,ModuleConfigurationView> read,Func<string,ModuleConfigurationCandidate> defaults,Func<string,ModuleConfigurationCandidate,string> validate,Action<string,ModuleConfigurationCandidate> commit,Func<string,ModuleConfigurationCandidate> canonical=null){_module=module;_read=read;_defaults=defaults;_validate=validate;_commit=commit;_canonical=canonical??(scope=>read(scope).Candidate);}
        /// <summary>
        /// A fresh epoch means no revision issued before this call can ever match again, so older
        /// drafts always get a conflict.
        /// </summary>
        public void NewSession(){_epoch=Guid.NewGuid().ToString("N");_receipts.Clear();_fingerprints.Clear();_revisions.Clear();}

        public UiConfigResponse Handle(UiConfigRequest r,string caller,bool authorized,DateTime now)
        {
            Func<string,string,string,UiConfigResponse> reply=(status,payload,revision)=>new UiConfigResponse{RequestId=r.RequestId,Status=status,Payload=payload,Revision=revision};
            // The caller is part of the key, so two callers can use the same request ID without
            // clashing.
            string senderRequest=caller+"\n"+r.RequestId;
            // Expired receipts are purged before any lookup, which also frees room under the
            // 128-receipt cap.
            foreach(string key in _receipts.Where(x=>now-x.Value.Time>TimeSpan.FromMinutes(10)).Select(x=>x.Key).ToArray())_receipts.Remove(key);
            // Poll is answered from receipts alone, before the authorization check, and never
            // touches module state.
            if(r.Operation=="Poll"){Receipt old;return _receipts.TryGetValue(senderRequest,out old)?old.Response:reply("UnknownRequest","The receipt is unavailable. Reload and compare the saved values before trying again.","");}
            string fp=r.Scope+"\n"+r.Revision+"\n"+r.Payload;
            // A retried Apply with an identical scope, revision and payload returns the first
            // outcome instead of committing twice.
            if(r.Operation=="Apply"&&_receipts.TryGetValue(senderRequest,out Receipt existing))return existing.Fingerprint==fp?existing.Response:reply("Invalid","A request ID cannot be reused for a different change.","");
            // Unauthorized changes are refused before the canonical delegate runs; the last known
            // revision for the scope is returned, or an empty one if none exists yet.
            if(!authorized&&r.Operation!="Read"&&r.Operation!="Describe")return reply("Denied","Only the host or a server administrator can change this policy.",_revisions.TryGetValue(r.Scope,out string previous)?previous:"");
            try{
                string canonicalFingerprint=ModuleConfigProtocolV1.SerializePayload(_canonical(r.Scope));
                // Example: with epoch E and counter 0, the first request for a scope stores its
                // fingerprint and gets revision "E:1". Later requests keep "E:1" until the saved
                // values change outside this service, which yields "E:2".
                if(!_fingerprints.TryGetValue(r.Scope,out string knownFingerprint)||knownFingerprint!=canonicalFingerprint){_fingerprints[r.Scope]=canonicalFingerprint;_revisions[r.Scope]=_epoch+":"+(++_sequence);}
                string revision=_revisions[r.Scope];
                if(r.Operation=="Read"||r.Operation=="Describe"){var view=_read(r.Scope);view.ModuleGuid=_module;view.Scope=r.Scope;view.CanEdit=authorized;view.ReadOnlyReason=authorized?"":"Only the host or a server administrator can change this policy.";return reply("Ok",ModuleConfigProtocolV1.SerializePayload(view),revision);}
                if(r.Operation=="Defaults")return authorized?reply("Ok",ModuleConfigProtocolV1.SerializePayload(_defaults(r.Scope)),revision):reply("Denied","Only the host or a server administrator can change this policy.",revision);
                if(!authorized)return reply("Denied","Only the host or a server administrator can change this policy.",revision);
                // Optimistic concurrency check: the draft must carry the revision that is current
                // now.
                if(r.Revision!=revision)return reply("Conflict","Saved settings changed. Reload this page before applying your draft.",revision);
                ModuleConfigurationCandidate c=ModuleConfigProtocolV1.DeserializePayload<ModuleConfigurationCandidate>(r.Payload);
                string problem=_validate(r.Scope,c);
                // A non-null string from the validator means the candidate is rejected, and that
                // string becomes the payload.
                if(problem!=null)return reply("Invalid",ModuleConfigProtocolV1.SerializePayload(problem),revision);
                // Validate and Preflight stop after validation and commit nothing.
                if(r.Operation=="Validate"||r.Operation=="Preflight")return reply("Ok","",revision);
                if(r.Operation!="Apply")return reply("Invalid","Unsupported operation.",revision);
                if(_receipts.Count>=128)return reply("Busy","Save receipt capacity is full. Please wait before saving again.",revision);
                // The receipt is stored before the commit. Each outcome, including a conflict or a
                // failure, is written into this same receipt and so stays visible to later polls.
                var pending=new Receipt{Fingerprint=fp,Time=now,Response=reply("Pending","",revision)};
                _receipts.Add(senderRequest,pending);
                try{_commit(r.Scope,c);
                    // The fingerprint is refreshed from the saved state so the next request does
                    // not issue a second revision for this save. If that read throws, the
                    // submitted candidate is used instead.
                    try{_fingerprints[r.Scope]=ModuleConfigProtocolV1.SerializePayload(_canonical(r.Scope));}catch{_fingerprints[r.Scope]=ModuleConfigProtocolV1.SerializePayload(c);}
                    _revisions[r.Scope]=_epoch+":"+(++_sequence);pending.Response=reply("Ok","Saved.",_revisions[r.Scope]);}
                catch(ConcurrentConfigurationChangeException){pending.Response=reply("Conflict","Configuration files changed before the save. Reload before applying.",revision);}
                catch{pending.Response=reply("Failed","The module could not save. Previous values were restored where possible; check the module log before retrying.",revision);}
                return pending.Response;
            }catch{return reply("Invalid","Configuration request could not be validated.","");}
        }
    }
    /// <summary>
    /// Editable module settings: raw YAML text plus key/value entries.
    /// </summary>
    internal sealed class ModuleConfigurationCandidate{public string Yaml{get;set;}="";public Dictionary<string,string> Cfg{get;set;}=new Dictionary<string,string>();}
    /// <summary>
    /// Everything the UI shows for one scope. Handle overwrites ModuleGuid, Scope, CanEdit and
    /// ReadOnlyReason after each read.
    /// </summary>
    internal sealed class ModuleConfigurationView
    {
        public string ModuleGuid{get;set;}="";public string Version{get;set;}="";public string Scope{get;set;}="Player";public bool CanEdit{get;set;}public string ReadOnlyReason{get;set;}="";public ModuleConfigurationCandidate Candidate{get;set;}=new ModuleConfigurationCandidate();
        public List<ConfigurationDescriptor> Descriptors{get;set;}=new List<ConfigurationDescriptor>();
        public List<string> Prefabs{get;set;}=new List<string>();
        public List<CompatibilityWarning> CompatibilityWarnings{get;set;}=new List<CompatibilityWarning>();
        public List<string> Warnings{get;set;}=new List<string>();
    }
}
