/*
 * Records that describe a form dialog as data. A FormSpec carries the title, intro text, confirm
 * label and ordered fields. It also carries two optional callbacks, each given the current field
 * values as a string array.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace EvviLix.UI.Shell;

/// <summary>
/// Only Label is required, since Value defaults to empty, Options and Hint to null, and every flag
/// to false.
/// </summary>
public sealed record FormField(
    string         Label,
    string         Value     = "",
    List<string>?  Options   = null,
    string?        Hint      = null,
    bool           Folder    = false,
    bool           Password  = false,
    bool           Check     = false,
    bool           Multiline = false);

public sealed record FormSpec(
    string           Title,
    string           Intro,
    string           Ok,
    List<FormField>  Fields)
{
    /// <summary>Field values → preview lines.</summary>
    public Func<string[], Task<string>>? Preview          { get; init; }

    /// <summary>Last field's value, derived from the others.</summary>
    public Func<string[], string>?       SuggestLastField { get; init; }
}
