using Xunit;

// WinForms のホストと作業フォルダを共有するので、テストは順に走らせる
[assembly: CollectionBehavior(DisableTestParallelization = true)]
