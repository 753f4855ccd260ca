// Mono's WinForms keeps to one UI thread at a time: test classes that open windows must not run
// side by side, so the test classes run one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
