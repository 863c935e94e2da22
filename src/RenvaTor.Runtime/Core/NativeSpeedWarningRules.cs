/*
 * Decides whether imported speed-warning rules fire for one block's train-speed facts at a UTC
 * instant. The constructor classifies a layout capture once. It keeps either a refusal reason or
 * the catalog, with its rules indexed by id and two evaluators that share the catalog but answer
 * different triggers. Evaluate checks refusal, time and scope, and selects system rulebooks in
 * effect for the layout. It then runs both triggers with one shared work budget and folds each
 * rule's evidence into an outcome.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;

namespace RenvaTor.Runtime.Core;

internal sealed class NativeSpeedWarningRules {
    /// <summary>
    /// The catalog, evaluators and rows stay unset or empty when classification refused or supplied
    /// no catalog.
    /// </summary>
    private readonly NativeRulebookCatalog? catalog; private readonly NativeOperatingRuleEvaluator? warnings, crossings; private readonly System.Collections.Frozen.FrozenDictionary<Guid,NativeRule> rows; private readonly Guid organizationId, layoutId; private readonly string? refusal;
    internal NativeTrainMovementSourceProvenance Provenance { get; }
    internal NativeSpeedWarningRules(Organizations.OrganizationRuntimeLayoutCapture? capture) {
        var source=NativeOperatingRuleCaptureValidation.Classify(capture,"speed_warning_rule_"); organizationId=capture?.OrganizationId??Guid.Empty; layoutId=capture?.Definition.LayoutId??Guid.Empty;
        Provenance=new(source.Kind,source.CatalogRevision,source.Catalog?.SourceSha256,source.Catalog?.SourceSha256); rows=System.Collections.Frozen.FrozenDictionary<Guid,NativeRule>.Empty;
        if(source.Kind=="refused"){refusal=source.Reason??"speed_warning_rule_capture_required";return;}
        catalog=source.Catalog; if(catalog is null)return; rows=catalog.DeclaredRules.ToFrozenDictionary(row=>row.Id);
        warnings=new(WarningHook,[new NativeOperatingRuleSource("imported",catalog)]); crossings=new(CrossingHook,[new NativeOperatingRuleSource("imported",catalog)]);
    }
    internal NativeSpeedWarningDecision Evaluate(NativeSpeedWarningFacts facts,DateTimeOffset operatingAt,NativeRuleScope? scope=null,NativeRuleEvaluationBudget? budget=null) {
        // The start value lets the decision report only work charged during this call, even on a
        // partly used caller budget.
        budget??=new(1000000); var start=budget.Used; var outcomes=ImmutableArray.CreateBuilder<NativeSpeedWarningOutcome>(); var evidence=ImmutableArray.CreateBuilder<NativeOperatingRuleEvidence>(); var invocations=ImmutableArray.CreateBuilder<NativeOperatingRuleInvocation>();
        // Snapshots the builders at return time, so early exits carry whatever was gathered so
        // far.
        NativeSpeedWarningDecision result(bool? matched,string? reason)=>new(matched,reason,Provenance,facts,outcomes.ToImmutable(),evidence.ToImmutable(),invocations.ToImmutable(),budget.Used-start);
        // Only offset zero is accepted: 12:00+02:00 is rejected although valid, so the derived
        // date is always the UTC calendar date.
        if(refusal is not null||facts.Refusal() is not null)return result(null,refusal??facts.Refusal()); if(operatingAt.Offset!=TimeSpan.Zero||operatingAt==DateTimeOffset.MinValue)return result(null,"speed_warning_rule_time_invalid");
        // A supplied scope may leave its element instance null; otherwise that instance must equal
        // the fact block.
        var operatingDate=DateOnly.FromDateTime(operatingAt.UtcDateTime); scope??=new(organizationId,layoutId,operatingDate,null,null,null,null,facts.BlockId); if(scope.OrganizationId!=organizationId||scope.LayoutId!=layoutId||scope.OperatingDate!=operatingDate||(scope.ElementInstanceId is {} scopeBlock&&scopeBlock!=facts.BlockId))return result(null,"speed_warning_rule_scope_changed");
        // No catalog means no rules, giving an unmatched decision rather than a refusal.
        if(catalog is null||warnings is null||crossings is null)return result(false,null);
        // Each layout binding costs one unit even when not in effect. A rulebook is selected only
        // when both binding and rulebook are effective on the date.
        var systemIds=new HashSet<Guid>(); foreach(var binding in catalog.Bindings.Where(row=>row.LayoutId==layoutId)){if(!budget.Charge(1))return result(null,"speed_warning_rule_work_limit");if(NativeRuleScopeResolver.Effective(operatingDate,binding.EffectiveFrom,binding.EffectiveTo))if(catalog.Rulebooks.FirstOrDefault(row=>row.Id==binding.SystemRulebookId) is{} rulebook&&NativeRuleScopeResolver.Effective(operatingDate,rulebook.EffectiveFrom,rulebook.EffectiveTo))systemIds.Add(rulebook.Id);}
        string? failure=null;
        // The failure variable keeps only the first reason seen across both passes.
        foreach(var (hook,suffix,evaluator) in new[]{(Hook:WarningHook,Suffix:"n",Evaluator:warnings),(Hook:CrossingHook,Suffix:"nOverspeed",Evaluator:crossings)}){
            var invocation=new NativeOperatingRuleInvocation(hook.TriggerType,suffix,operatingAt,[new NativeOperatingRuleTarget(facts.BlockId,scope,facts.ToContext(operatingAt),[new NativeOperatingRuleSourceSelection("imported",systemIds.Order())])]);
            invocations.Add(invocation); var decision=evaluator.EvaluateEffects(invocation,budget); evidence.AddRange(decision.Evidence); failure??=decision.Reason;
            // Each rule id becomes one outcome costing one unit. An id missing from the rows
            // aborts the whole evaluation.
            foreach(var global in decision.Evidence.GroupBy(row=>row.RuleId)){
                if(!budget.Charge(1))return result(null,"speed_warning_rule_work_limit");
                if(!rows.TryGetValue(global.Key,out var row))return result(null,"speed_warning_rule_source_required");var winners=global.ToImmutableArray();var matches=winners.Select(item=>item.Value).Distinct().ToArray();
                // The first undecided item's reason wins. Otherwise differing values, such as true
                // and false, give the tie conflict, and the match becomes null.
                var conflict=winners.FirstOrDefault(item=>!item.Value.HasValue)?.Reason;if(matches.Length>1&&conflict is null)conflict="speed_warning_rule_tie_conflict";bool? trueMatched=conflict is null?winners[0].Value:null;
                NativeSpeedWarningParameters? parameters=null;
                // A false rule stays false with null parameters. A true or undecided one becomes
                // undecided, and the exception message becomes the conflict unless one is already
                // set.
                try{parameters=CompileParameters(row);}catch(InvalidDataException ex){if(trueMatched!=false){trueMatched=null;conflict??=ex.Message;}}
                var rulebook=row.SystemRulebookId is{} systemId?catalog.Rulebooks.FirstOrDefault(item=>item.Id==systemId):null;var overrides=winners.Select(item=>item.OverrideId).Distinct().ToArray();
                // An override id is reported only when all winners agree. The citation falls back
                // from the rule's own to its rulebook's, then to empty.
                outcomes.Add(new(row.Id,row.SystemRulebookId,overrides.Length==1?overrides[0]:null,row.RuleNumber,row.Name,row.TriggerType,row.ActionType,row.ActionParamsJson,winners[0].SourceDigest,row.SourceCitation?.Citation??rulebook?.Citation??"",trueMatched,conflict,parameters,winners));
                failure??=conflict;
            }
        }
        // Any failure makes the overall match null; otherwise it is true when at least one outcome
        // matched.
        return result(failure is null?outcomes.Any(row=>row.Matched==true):null,failure);
    }
    /// <summary>
    /// A non-empty AppliesToJson is refused before the action parameters are read.
    /// </summary>
    internal static NativeSpeedWarningParameters CompileParameters(NativeRule row){if(!string.IsNullOrEmpty(row.AppliesToJson))throw new InvalidDataException("speed_warning_rule_parameters_unsupported");return NativeSpeedWarningParameterCompiler.Read(row.TriggerType,row.ActionType,row.ActionParamsJson);}
    private static NativeOperatingRuleHook Hook(string trigger,string suffix)=>new("War",trigger,[suffix],"speed_warning_rule_",row=>{
        // Only InvalidDataException becomes a refusal; other exceptions propagate.
        try{var parameters=CompileParameters(row);return NativeOperatingRuleParameterCompilation.Bound(new(context=>Bind(parameters,context)));}catch(InvalidDataException ex){return NativeOperatingRuleParameterCompilation.Refuse(ex.Message);}});
    internal static NativeRuleExpressionContext Bind(NativeSpeedWarningParameters parameters,NativeRuleExpressionContext context){var values=new Dictionary<string,NativeRuleExpressionValue>();if(parameters.MarginMph is{} margin)values["marginMph"]=NativeRuleExpressionValue.Number(margin);
        // limitMph is copied only when requested and block.speedLimit is a non-negative number;
        // otherwise the field is left out.
        if(parameters.UseBlockSpeedLimit&&context.Roots.Fields.TryGetValue("block",out var block)&&block.Kind==NativeRuleExpressionValueKind.Record&&block.Fields.TryGetValue("speedLimit",out var limit)&&limit.Kind==NativeRuleExpressionValueKind.Number&&limit.NumberValue>=0)values["limitMph"]=limit;return context.WithRoots([new("warning",NativeRuleExpressionValue.Record(values))]);}
    /// <summary>
    /// Each trigger is paired with the same suffix Evaluate uses when invoking it.
    /// </summary>
    internal static NativeOperatingRuleHook WarningHook{get;}=Hook("TrainSpeedChanged","n");internal static NativeOperatingRuleHook CrossingHook{get;}=Hook("SpeedThresholdCrossed","nOverspeed");
}
