/*
 * Immutable, serializable pair of a metric's value text and its label.
 */
using System;

namespace ZeroTweaks.UiBuilder;

[Serializable]
public readonly record struct UiBuilderMetric(string Value, string Label);
