global using Xunit;

// Приложение и стенд Android - одно на процесс: тесты идут по очереди
[assembly: CollectionBehavior(DisableTestParallelization = true)]
