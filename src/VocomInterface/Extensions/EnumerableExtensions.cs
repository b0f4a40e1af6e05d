using System;
using System.Collections.Generic;
using System.Linq;

namespace VocomInterface.Extensions;

public static class EnumerableExtensions {

    /// <summary>
    /// Projects each item with the converter.
    /// </summary>
    public static IEnumerable<TResult> ConvertEach<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, TResult> converter) {
        return source.Select(converter);
    }
}
