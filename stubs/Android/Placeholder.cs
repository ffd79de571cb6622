// Stand-in for Mono.Android: placeholder until the Android types are written (issue #5).
namespace Android
{
}
