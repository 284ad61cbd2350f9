/*
 * Four internal display tones: Good, Warn, Crit and Neutral.
 */
using AppDashboard.Models;
using AppDashboard.Services;

namespace AppDashboard.ViewModels;

internal enum Tone { Good, Warn, Crit, Neutral }
