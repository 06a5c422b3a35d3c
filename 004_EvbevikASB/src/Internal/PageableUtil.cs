/*
 * Reads every item of an AsyncPageable into a list. The enumerator is disposed whether or not
 * reading fails, and any failure is rethrown after that.
 */
using Azure;
using System;
using System.Collections.Generic;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace Evbevik.ASB.Internal
{
    internal static class PageableUtil
    {
        public static async Task<IEnumerable<T>> LoadAllElementsAsync<T>(AsyncPageable<T> asyncPageable)
        {
            var pageable = new List<T>();
            var enumerator = asyncPageable.GetAsyncEnumerator();
            Exception exceptionToRethrow = null;
            try
            {
                while (await enumerator.MoveNextAsync())
                {
                    pageable.Add(enumerator.Current);
                }
            }
            catch (Exception e)
            {
                exceptionToRethrow = e;
            }
            // Disposal runs on both paths; an exception from DisposeAsync itself would replace the
            // captured one.
            await enumerator.DisposeAsync();
            if (exceptionToRethrow != null)
            {
                // ExceptionDispatchInfo keeps the original stack trace; items read before the
                // failure are dropped.
                ExceptionDispatchInfo.Capture(exceptionToRethrow).Throw();
            }
            return pageable;
        }
    }
}
