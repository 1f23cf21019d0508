/*
 * Names the two services a user can sign in with.
 */
namespace TormeTec.Core;

public enum SignInProvider
{
    Google,
    Microsoft,
}
