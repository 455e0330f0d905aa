/*
 * Enemy types and a three-step alert scale, from danger to good.
 */
namespace VoidGuns.Content
{
    internal enum EnemyKind { Sentry, EyeDrone, QuadShell, Titan, Trooper, Turret, Warden }
    internal enum AlertLevel { Danger, Warning, Good }
}
