/*
 * Displays a number that eases toward a target. Setting Value changes the target. Each Update
 * moves the shown value part of the way toward it, then rebuilds the base Label's Text from
 * Prefix, the number formatted with Format, and Suffix.
 */
using System;
using Microsoft.Xna.Framework;

namespace StarmadeRemake.UI;

/// <summary>
/// Label that can animate its value
/// </summary>
public class AnimatedLabel : Label
{
    private float _currentValue;
    private float _targetValue;
    private string _format = "F0";
    private string _prefix = "";
    private string _suffix = "";
    private float _animationSpeed = 10f;

    public float Value
    {
        get => _targetValue;
        set
        {
            // A change of 0.01 or less is ignored, so tiny differences never move the target.
            if (Math.Abs(_targetValue - value) > 0.01f)
            {
                _targetValue = value;
            }
        }
    }

    public string Format
    {
        get => _format;
        set => _format = value;
    }

    public string Prefix
    {
        get => _prefix;
        set => _prefix = value;
    }

    public string Suffix
    {
        get => _suffix;
        set => _suffix = value;
    }

    public float AnimationSpeed
    {
        get => _animationSpeed;
        set => _animationSpeed = value;
    }

    public override void Update(float deltaTime)
    {
        base.Update(deltaTime);

        // Animate toward target
        if (Math.Abs(_currentValue - _targetValue) > 0.01f)
        {
            // Each frame closes deltaTime * AnimationSpeed of the remaining gap; at speed 10 and
            // 0.016 seconds that is 16 percent. Once the gap is 0.01 or less, the value snaps
            // exactly to the target.
            _currentValue = MathHelper.Lerp(_currentValue, _targetValue, deltaTime * _animationSpeed);
        }
        else
        {
            _currentValue = _targetValue;
        }

        Text = _prefix + _currentValue.ToString(_format) + _suffix;
    }
}
