/*
 * Shows a LoadingForm while long work runs: ShowLoading runs an action on a thread-pool task
 * behind a modal form, and ShowLoadingAsync shows the form modelessly and awaits a function on the
 * calling thread.
 */
using System;

namespace ZoneEye.Module
{
    public static class LoadingHelper
    {
        public static void ShowLoading(Action longRunningAction, Form parent = null)
        {
            using (var loadingForm = new LoadingForm())
            {
                // 啟動背景工作
                var task = Task.Run(() => longRunningAction());

                if (parent != null)
                    loadingForm.ShowDialog(parent);
                else
                    loadingForm.ShowDialog();

                // ShowDialog returns only once the form is closed; Wait then blocks until the
                // action ends and rethrows any failure wrapped in an AggregateException.
                task.Wait(); // 等工作跑完再關閉視窗
            }
        }
        public static async Task ShowLoadingAsync(Func<Task> longRunningFunc, Form parentForm = null)
        {
            using (var loading = new LoadingForm())
            {
                loading.Show(parentForm);
                await Task.Delay(100); // 給 UI 一點時間更新

                try
                {
                    await longRunningFunc(); // 在主執行緒 await，UI 可持續更新
                }
                finally
                {
                    // Runs even when the function throws, and the exception still reaches the
                    // caller.
                    loading.Close();
                }
            }
        }
    }

}
