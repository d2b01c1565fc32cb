using System;
using System.Collections.Generic;
using Notchy.Core;

namespace Notchy.Modules;

/// <summary>One usage bar: how much of a window is used and when it resets.</summary>
public class Meter
{
    public string Label;
    public double Percent;
    public string? Detail;
    public DateTime? ResetsAt;
}

/// <summary>A simple detail entry (plan, account, messages today …).</summary>
public class Fact
{
    public string Label;
    public string Value;
}

public class ProviderStatus
{
    public PState State;
    public string? Subtitle;
    /// <summary>
    /// These lists start empty, not null.
    /// </summary>
    public List<Meter> Meters = new();
    public List<Fact> Facts = new();
    public List<string> Notes = new();
    public DateTime? Updated;

    /// <summary>
    /// Any state without its own arm is shown as an error.
    /// </summary>
    public string StateLabel => State switch
    {
        PState.Loading => Loc.T("loading …", "lädt …"),
        PState.Ok => Loc.T("connected", "verbunden"),
        PState.NotConfigured => Loc.T("not configured", "nicht eingerichtet"),
        PState.NotInstalled => Loc.T("not found", "nicht gefunden"),
        _ => Loc.T("error", "Fehler"),
    };
}
