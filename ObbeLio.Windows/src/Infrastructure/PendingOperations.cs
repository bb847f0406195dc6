using System;
using System.Collections.Generic;
using ObbeLio.Core;

namespace ObbeLio.Windows.Infrastructure;

/// <summary>An in-flight retail task operation against one subject row.</summary>
internal sealed record PendingRetailTask(Guid Operation, string Kind, long SubjectId);

/// <summary>An in-flight retail admin operation against one row.</summary>
internal sealed record PendingRetailAdmin(Guid Operation, string Kind, long Id, string? Barcode = null);

/// <summary>An in-flight native record save; <c>Id</c> null means a create.</summary>
internal sealed record PendingNativeRecord(Guid Operation, string Resource, long? Id, Guid Draft, string Revision,
    Dictionary<string, object> Values, RecordSource? Source = null);

/// <summary>An in-flight native product save; <c>Id</c> null means a create.</summary>
internal sealed record PendingNativeProduct(Guid Operation, long? Id);
