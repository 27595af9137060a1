/*
 * Wraps a VideoQualityOption for display: the label and detail go through Loc.Stage, and the size
 * text is built only when an estimate exists.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using FluxDM.App.Services;
using FluxDM.Core.Util;
using FluxDM.Core.Video;

namespace FluxDM.App.ViewModels;

public sealed class VideoOptionViewModel : ObservableObject
{
    public VideoQualityOption Option { get; }

    public VideoOptionViewModel(VideoQualityOption o) => Option = o;

    public string Label => Loc.Stage(Option.Label);
    public string Detail => Loc.Stage(Option.Detail);
    /// <summary>
    /// A null, zero or negative SizeEstimate gives an empty string; a positive one is formatted by
    /// Format.Bytes, prefixed with "~" and passed through Loc.Ltr.
    /// </summary>
    public string SizeText => Option.SizeEstimate is > 0 ? Loc.Ltr("~" + Format.Bytes(Option.SizeEstimate.Value)) : "";
    public bool AudioOnly => Option.AudioOnly;
}
