// Names that the files use for classes that stand under another name.
global using AsyncRetry = midaLio.AsyncRetry;
