/*
 * Loads page data in the background and shows it only if the page is still wanted. A shared
 * semaphore limits how many page reads run at once. Grids and checked lists get a loading overlay
 * while they wait. Cancellation and disposal cause the result or the error to be dropped silently.
 */
namespace OptiControl;

public sealed partial class MainForm
{
    private async Task RefreshPageAsync<T>(
        Control owner,
        CancellationToken token,
        Func<CancellationToken, Task<T>> read,
        Action<T> present,
        Action<Exception>? error = null)
    {
        try
        {
            // Waiting for a slot can itself be cancelled. In that case the outer catch swallows it
            // and no slot is released.
            await pageReadSlots.WaitAsync(token);
            try
            {
                NativeSkeleton? loading = null;
                // The overlay is added only for these two control types. The finally disposes it
                // even when the read throws.
                if (owner is DataGridView or CheckedListBox)
                {
                    loading = new NativeSkeleton { Dock = DockStyle.Fill };
                    owner.Controls.Add(loading);
                    loading.BringToFront();
                }

                T value;
                try
                {
                    value = await read(token);
                }
                finally
                {
                    loading?.Dispose();
                }

                // A result that arrives after cancellation or after either control is disposed is
                // discarded instead of being presented.
                if (!token.IsCancellationRequested && !owner.IsDisposed
                    && !IsDisposed)
                {
                    present(value);
                }
            }
            finally
            {
                pageReadSlots.Release();
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
        catch (Exception refresh)
        {
            // Errors after cancellation or disposal are ignored. Otherwise they go to the caller's
            // handler, or to the status bar when no handler is given.
            if (token.IsCancellationRequested || owner.IsDisposed
                || IsDisposed)
            {
                return;
            }

            if (error is null)
            {
                status.Text = "Nie udało się odczytać danych: " + refresh.Message;
            }
            else
            {
                error(refresh);
            }
        }
    }
}
