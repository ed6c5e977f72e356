/*
 * Holds one client's fetched documents for a period, split into income and expense lists; All
 * yields income first, then expenses, computed on demand.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MyDataDocs.Core;

public sealed class FetchResult
{
    public ClientInfo Client { get; init; } = new();
    public DateTime From { get; init; }
    public DateTime To { get; init; }
    public List<DocRecord> Income { get; } = [];
    public List<DocRecord> Expenses { get; } = [];
    public IEnumerable<DocRecord> All => Income.Concat(Expenses);
}

/// <summary>Which side(s) of myDATA a fetch asks for.</summary>
public enum FetchSides { Both, IncomeOnly, ExpensesOnly }
