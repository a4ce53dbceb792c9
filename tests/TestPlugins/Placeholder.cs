namespace TestPlugins
{
}
