/*
 * Immutable records for a metric, whose value is held as text, and a chart point, whose value is
 * an integer.
 */
namespace ObbeLio.Core;

public sealed record WorkspaceMetric(string Label, string Value, string Detail, string Resource);
public sealed record WorkspaceChartValue(string Label, int Value);
