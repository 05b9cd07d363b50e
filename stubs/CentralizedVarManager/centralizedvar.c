/* Stands in for the native constant store landetroCentralizedVarManager.dll
 * (GetCentralizedConstant): the constants it holds stay hidden, so every name has no value here
 * (a null BSTR, a null string to the caller); settings supply what a run needs. */
void *GetCentralizedConstant(void *name)
{
    (void)name;
    return 0;
}
