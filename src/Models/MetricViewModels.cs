/*
 * A timestamped metric value and a time window whose length is End minus Start.
 */
using System;

namespace Obbenex.Models;

public readonly record struct MetricSample(DateTime Date, double Value);

public readonly record struct MetricTimeRange(DateTime Start, DateTime End)
{
    public TimeSpan Duration => End - Start;
}
