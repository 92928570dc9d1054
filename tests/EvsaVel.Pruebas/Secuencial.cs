// Las pruebas cambian variables de entorno del proceso: una a una.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
