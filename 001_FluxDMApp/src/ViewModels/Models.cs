/*
 * Declares three plain enums for the view models: a status kind, a section and an add mode.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using FluxDM.Core.Models;

namespace FluxDM.App.ViewModels;

public enum StatusKind { Active, Queued, Paused, Completed, Failed, Canceled, Processing }

public enum Section { Dashboard, Active, Completed, Paused, Failed, History, Settings }

public enum AddMode { Empty, Probing, File, Video, Error }
