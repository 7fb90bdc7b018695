/*
 * Contract for objects that take a hit split into normal and environmental amounts, along with the
 * hit's source position and damage kind.
 */
using GallaLia;
using UnityEngine;

public interface IDamageTarget
{
    void TakeDamage(float normalDamage, float environmentalDamage, Vector2 sourcePosition, DamageType damageType);
}
