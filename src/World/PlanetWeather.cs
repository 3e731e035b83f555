/*
 * Simulates weather for one celestial body from a seeded random source and a fixed profile chosen
 * by body type and atmosphere. The constructor draws a starting wind heading, wind speed, cloud
 * cover and countdown. Each Update counts down; when the countdown expires, ChangeWeather draws
 * new wind targets, a WeatherType and an Intensity. Every Update then eases the wind toward its
 * targets and rewrites cloud, precipitation, visibility and lightning values for the current type.
 */
using System;
using Microsoft.Xna.Framework;

namespace StarmadeRemake.World
{
    /// <summary>
    /// Planetary weather simulator.
    /// Models atmospheric states, cloud cover, wind vectors, and weather intensities.
    /// </summary>
    public class PlanetWeather
    {
        /// <summary>
        /// Currently active weather condition.
        /// </summary>
        public WeatherType CurrentWeather { get; private set; }

        /// <summary>
        /// Current intensity of the active weather state (0.0 to 1.0).
        /// </summary>
        public float Intensity { get; private set; }

        /// <summary>
        /// Current mean wind speed in meters per second (m/s).
        /// </summary>
        public float WindSpeed { get; private set; }

        /// <summary>
        /// Target wind speed in meters per second (m/s) the weather system is transitioning towards.
        /// </summary>
        public float TargetWindSpeed { get; private set; }

        /// <summary>
        /// Current normalized wind vector direction.
        /// </summary>
        public Vector3 WindDirection { get; private set; } = Vector3.UnitX;

        /// <summary>
        /// Target normalized wind vector direction.
        /// </summary>
        public Vector3 TargetWindDirection { get; private set; } = Vector3.UnitX;

        /// <summary>
        /// Current atmospheric cloud coverage percentage (0.0 clear to 1.0 overcast).
        /// </summary>
        public float CloudCoverage { get; private set; } = 0.3f;

        /// <summary>
        /// Precipitation rate (0.0 to 1.0) representing rain, snow, ash, or acid rain.
        /// </summary>
        public float PrecipitationRate { get; private set; }

        /// <summary>
        /// Atmospheric optical visibility coefficient (0.0 opaque blackout to 1.0 clear).
        /// </summary>
        public float Visibility { get; private set; } = 1.0f;

        /// <summary>
        /// Lightning strike likelihood probability (0.0 to 1.0).
        /// </summary>
        public float LightningChance { get; private set; }

        /// <summary>
        /// Seconds left until the next ChangeWeather, assuming deltaTime is in seconds. It starts
        /// between 0 and 60 and is reset to 120–420 after each change.
        /// </summary>
        private float _weatherChangeTimer;
        /// <summary>
        /// Every random draw comes from this one seeded source, so the same seed and the same
        /// sequence of Update calls reproduce the same weather. Adding, removing or reordering a
        /// draw shifts every later result.
        /// </summary>
        private readonly Random _random;

        private readonly bool _hasPrecipitation;
        private readonly bool _hasSevereWeather;

        /// <summary>
        /// Chosen once in the constructor and never replaced, so the body's allowed weather types
        /// and wind limits stay fixed for the object's lifetime.
        /// </summary>
        private readonly PlanetWeatherProfile _profile;

        public PlanetWeather(int seed, CelestialBodyType bodyType, bool hasAtmosphere)
        {
            _random = new Random(seed);

            _profile = GetWeatherProfile(bodyType, hasAtmosphere);

            _hasPrecipitation = _profile.CanRain || _profile.CanSnow;
            _hasSevereWeather = _profile.CanStorm;

            // Initial weather timer
            _weatherChangeTimer = (float)_random.NextDouble() * 60f;

            // Random initial wind direction
            float angle = (float)_random.NextDouble() * MathHelper.TwoPi;
            // The heading lies in the horizontal XZ plane with Y set to zero, and cos/sin make it
            // unit length.
            WindDirection = new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle));
            TargetWindDirection = WindDirection;

            // Starting speed is 50–100% of the profile base: a Planet (base 10 m/s) starts between
            // 5 and 10 m/s, and without atmosphere the base is 0.
            WindSpeed = _profile.BaseWindSpeed * (0.5f + (float)_random.NextDouble() * 0.5f);
            TargetWindSpeed = WindSpeed;
            // Overwrites the 0.3 initializer; a Planet (base 0.4) starts between 0.2 and 0.4.
            // CurrentWeather keeps the enum's default value and Intensity stays 0 until the first
            // change.
            CloudCoverage = _profile.BaseCloudCover * (0.5f + (float)_random.NextDouble() * 0.5f);
        }

        /// <summary>
        /// Updates active weather parameters, wind transitions, atmospheric opacity, and cloud coverage over elapsed time.
        /// </summary>
        public void Update(float deltaTime)
        {
            // At most one change fires per call, because the timer is reset rather than added to;
            // a very large deltaTime loses the leftover time.
            _weatherChangeTimer -= deltaTime;

            // Periodically change weather state
            if (_weatherChangeTimer <= 0f)
            {
                ChangeWeather();
                _weatherChangeTimer = 120f + (float)_random.NextDouble() * 300f; // Change every 2-7 minutes
            }

            // Smoothly interpolate wind direction and magnitude
            WindDirection = Vector3.Lerp(WindDirection, TargetWindDirection, deltaTime * 0.1f);
            // Lerp between two unit vectors yields a shorter vector, so the result is
            // renormalised; the length check avoids normalising a near-zero vector. The blend
            // factor is deltaTime × 0.1, so easing depends on step size, and a deltaTime above 10
            // overshoots the target.
            if (WindDirection.LengthSquared() > 0.001f)
                WindDirection = Vector3.Normalize(WindDirection);

            // Each call closes 0.2 × deltaTime of the remaining gap. For example, at deltaTime 0.5
            // the speed moves 10% of the way from 10 to 24, landing at 11.4.
            WindSpeed = MathHelper.Lerp(WindSpeed, TargetWindSpeed, deltaTime * 0.2f);

            // Effects are applied on every Update, not only when the type changes, so per-type
            // values, including TargetWindSpeed overrides, are reapplied each call.
            UpdateWeatherEffects();
        }

        private void ChangeWeather()
        {
            // Change wind direction gradually (up to 45 degrees either way)
            float angleDiff = ((float)_random.NextDouble() - 0.5f) * MathF.PI / 2.0f;
            // Atan2 recovers the current heading from the X and Z components. Adding the offset
            // and rebuilding the vector with cos/sin keeps the target a unit vector in the XZ
            // plane.
            float currentAngle = MathF.Atan2(WindDirection.Z, WindDirection.X);
            float targetAngle = currentAngle + angleDiff;
            TargetWindDirection = new Vector3(MathF.Cos(targetAngle), 0f, MathF.Sin(targetAngle));

            // Change wind speed gradually within the profile's maximum
            float speedDiff = ((float)_random.NextDouble() - 0.3f) * _profile.MaxWindSpeed * 0.5f;
            // The offset (r − 0.3) × Max × 0.5 spans −0.15·Max to +0.35·Max, so speed drifts
            // upward more often than down before the clamp to [0, Max]. For a Planet (Max 40) at
            // 10 m/s, the target lands between 4 and 24.
            TargetWindSpeed = MathHelper.Clamp(WindSpeed + speedDiff, 0f, _profile.MaxWindSpeed);

            // Change weather type
            float roll = (float)_random.NextDouble();
            WeatherType newWeather;

            // Roll bands work as follows. Below 0.4 gives fair weather (24% Clear and 16% Cloudy
            // overall). From 0.4 to 0.7 gives ordinary precipitation. From 0.7 to 0.9 gives severe
            // weather, but only for storm-capable profiles. Everything else falls into the last
            // branch, including 0.7–0.9 when storms are off.
            if (roll < 0.4f)
            {
                newWeather = _random.NextDouble() < 0.6 ? WeatherType.Clear : WeatherType.Cloudy;
            }
            else if (roll < 0.7f)
            {
                // Each && draws a fresh number only when its flag is true, so the number of draws
                // depends on the profile. For a Planet this yields Rain 70%, Snow 15%, Dust 4.5%,
                // Fog 3.15% and Overcast 7.35%.
                if (_profile.CanRain && _random.NextDouble() < 0.7)
                {
                    newWeather = WeatherType.Rain;
                }
                else if (_profile.CanSnow && _random.NextDouble() < 0.5)
                {
                    newWeather = WeatherType.Snow;
                }
                else if (_profile.HasDust && _random.NextDouble() < 0.3)
                {
                    newWeather = WeatherType.Dust;
                }
                else if (_profile.HasFog && _random.NextDouble() < 0.3)
                {
                    newWeather = WeatherType.Fog;
                }
                else
                {
                    newWeather = WeatherType.Overcast;
                }
            }
            else if (roll < 0.9f && _hasSevereWeather)
            {
                // Takes the first capability in the order rain, snow, dust, toxic. A gas giant,
                // which cannot rain or snow, gets Toxic here, and an ice giant gets Blizzard.
                if (_profile.CanRain)
                {
                    newWeather = _random.NextDouble() < 0.5 ? WeatherType.HeavyRain : WeatherType.Thunderstorm;
                }
                else if (_profile.CanSnow)
                {
                    newWeather = WeatherType.Blizzard;
                }
                else if (_profile.HasDust)
                {
                    newWeather = WeatherType.Sandstorm;
                }
                else if (_profile.HasToxic)
                {
                    newWeather = WeatherType.Toxic;
                }
                else
                {
                    newWeather = WeatherType.Overcast;
                }
            }
            else
            {
                // Gas giants get AcidRain, and other storm-capable profiles get Thunderstorm,
                // including ice giants even though they cannot rain. A body without atmosphere has
                // every flag false, so it still cycles among Clear, Cloudy and Overcast.
                if (_profile.HasAcidRain)
                {
                    newWeather = WeatherType.AcidRain;
                }
                else if (_profile.CanStorm)
                {
                    newWeather = WeatherType.Thunderstorm;
                }
                else
                {
                    newWeather = WeatherType.Overcast;
                }
            }

            CurrentWeather = newWeather;
            // Intensity falls in 0.3–1.0 and scales precipitation and some lightning values in
            // UpdateWeatherEffects.
            Intensity = 0.3f + (float)_random.NextDouble() * 0.7f;
        }

        private void UpdateWeatherEffects()
        {
            // Lerp cases move cloud cover a fixed 1% or 2% of the gap per call, independent of
            // deltaTime; for example, going from 0.3 toward 0.8 at 1% gives 0.305 after one call.
            // The other cases set it outright, and a type with no case leaves all four values
            // unchanged.
            switch (CurrentWeather)
            {
                case WeatherType.Clear:
                    CloudCoverage = MathHelper.Lerp(CloudCoverage, 0.1f, 0.01f);
                    PrecipitationRate = 0f;
                    Visibility = 1.0f;
                    LightningChance = 0f;
                    break;

                case WeatherType.Cloudy:
                    CloudCoverage = MathHelper.Lerp(CloudCoverage, 0.4f, 0.01f);
                    PrecipitationRate = 0f;
                    Visibility = 0.9f;
                    LightningChance = 0f;
                    break;

                case WeatherType.Overcast:
                    CloudCoverage = MathHelper.Lerp(CloudCoverage, 0.8f, 0.01f);
                    PrecipitationRate = 0f;
                    Visibility = 0.7f;
                    LightningChance = 0f;
                    break;

                case WeatherType.Rain:
                    CloudCoverage = MathHelper.Lerp(CloudCoverage, 0.9f, 0.02f);
                    PrecipitationRate = 0.3f * Intensity;
                    Visibility = 0.6f;
                    LightningChance = 0f;
                    break;

                case WeatherType.HeavyRain:
                    CloudCoverage = 1.0f;
                    PrecipitationRate = 0.7f * Intensity;
                    Visibility = 0.4f;
                    LightningChance = 0.01f;
                    break;

                case WeatherType.Thunderstorm:
                    CloudCoverage = 1.0f;
                    PrecipitationRate = 0.9f * Intensity;
                    Visibility = 0.3f;
                    // Lightning chance ranges from 0.015 at the lowest intensity (0.3) up to 0.05
                    // at 1.0.
                    LightningChance = 0.05f * Intensity;
                    // Because it is reassigned every call, this replaces the target drawn in
                    // ChangeWeather for as long as the storm lasts (32 m/s on a Planet). Blizzard
                    // and Sandstorm do the same at the profile maximum.
                    TargetWindSpeed = _profile.MaxWindSpeed * 0.8f;
                    break;

                case WeatherType.Snow:
                    CloudCoverage = MathHelper.Lerp(CloudCoverage, 0.8f, 0.02f);
                    PrecipitationRate = 0.4f * Intensity;
                    Visibility = 0.5f;
                    LightningChance = 0f;
                    break;

                case WeatherType.Blizzard:
                    CloudCoverage = 1.0f;
                    PrecipitationRate = 0.9f * Intensity;
                    Visibility = 0.15f;
                    LightningChance = 0f;
                    TargetWindSpeed = _profile.MaxWindSpeed;
                    break;

                case WeatherType.Dust:
                    CloudCoverage = 0.3f;
                    PrecipitationRate = 0f;
                    Visibility = 0.5f;
                    LightningChance = 0f;
                    break;

                case WeatherType.Sandstorm:
                    CloudCoverage = 0.5f;
                    PrecipitationRate = 0f;
                    Visibility = 0.1f;
                    LightningChance = 0.01f;
                    TargetWindSpeed = _profile.MaxWindSpeed;
                    break;

                case WeatherType.Fog:
                    CloudCoverage = MathHelper.Lerp(CloudCoverage, 0.5f, 0.01f);
                    PrecipitationRate = 0f;
                    Visibility = 0.2f;
                    LightningChance = 0f;
                    TargetWindSpeed = 2.0f;
                    break;

                case WeatherType.Toxic:
                    CloudCoverage = 0.6f;
                    PrecipitationRate = 0.1f * Intensity;
                    Visibility = 0.4f;
                    LightningChance = 0.02f;
                    break;

                case WeatherType.AcidRain:
                    CloudCoverage = 1.0f;
                    PrecipitationRate = 0.6f * Intensity;
                    Visibility = 0.35f;
                    LightningChance = 0.03f;
                    break;
            }
        }

        /// <summary>
        /// Computes the current wind vector in world units.
        /// </summary>
        public Vector3 GetWindForce()
        {
            // Direction is normally unit length, so the vector's length is WindSpeed converted by
            // WorldConstants.MetersToWorld.
            return WindDirection * WorldConstants.MetersToWorld(WindSpeed);
        }

        private static PlanetWeatherProfile GetWeatherProfile(CelestialBodyType bodyType, bool hasAtmosphere)
        {
            // Without atmosphere the body type is ignored, and every speed, cover value and flag
            // is zero or false.
            if (!hasAtmosphere)
            {
                return new PlanetWeatherProfile
                {
                    BaseWindSpeed = 0f,
                    MaxWindSpeed = 0f,
                    BaseCloudCover = 0f,
                    CanRain = false,
                    CanSnow = false,
                    CanStorm = false,
                    HasDust = false,
                    HasFog = false,
                    HasToxic = false,
                    HasAcidRain = false
                };
            }

            // Body types not listed fall to the last arm, which allows rain only, with no storms,
            // snow, dust or fog.
            return bodyType switch
            {
                CelestialBodyType.Planet => new PlanetWeatherProfile 
                { 
                    BaseWindSpeed = 10f, MaxWindSpeed = 40f, BaseCloudCover = 0.4f, 
                    CanRain = true, CanSnow = true, CanStorm = true, HasDust = true, HasFog = true, HasToxic = false, HasAcidRain = false 
                },
                CelestialBodyType.GasGiant => new PlanetWeatherProfile
                {
                    BaseWindSpeed = 100f, MaxWindSpeed = 500f, BaseCloudCover = 1.0f,
                    CanRain = false, CanSnow = false, CanStorm = true, HasDust = false, HasFog = false, HasToxic = true, HasAcidRain = true
                },
                CelestialBodyType.IceGiant => new PlanetWeatherProfile
                {
                    BaseWindSpeed = 80f, MaxWindSpeed = 400f, BaseCloudCover = 0.9f,
                    CanRain = false, CanSnow = true, CanStorm = true, HasDust = false, HasFog = true, HasToxic = false, HasAcidRain = false
                },
                CelestialBodyType.Moon => new PlanetWeatherProfile 
                { 
                    BaseWindSpeed = 5f, MaxWindSpeed = 15f, BaseCloudCover = 0.2f, 
                    CanRain = false, CanSnow = false, CanStorm = false, HasDust = true, HasFog = false, HasToxic = false, HasAcidRain = false 
                },
                CelestialBodyType.DwarfPlanet => new PlanetWeatherProfile 
                { 
                    BaseWindSpeed = 3f, MaxWindSpeed = 10f, BaseCloudCover = 0.1f, 
                    CanRain = false, CanSnow = true, CanStorm = false, HasDust = true, HasFog = true, HasToxic = false, HasAcidRain = false 
                },
                _ => new PlanetWeatherProfile 
                { 
                    BaseWindSpeed = 5f, MaxWindSpeed = 20f, BaseCloudCover = 0.3f, 
                    CanRain = true, CanSnow = false, CanStorm = false, HasDust = false, HasFog = false, HasToxic = false, HasAcidRain = false 
                }
            };
        }

        /// <summary>
        /// Computes a formatted atmospheric weather condition descriptor.
        /// </summary>
        public string GetWeatherDescription()
        {
            // Any WeatherType without an arm yields "Unknown".
            return CurrentWeather switch
            {
                WeatherType.Clear => "Clear",
                WeatherType.Cloudy => "Partly Cloudy",
                WeatherType.Overcast => "Overcast",
                WeatherType.Rain => "Rain",
                WeatherType.HeavyRain => "Heavy Rain",
                WeatherType.Thunderstorm => "Thunderstorm",
                WeatherType.Snow => "Snow",
                WeatherType.Blizzard => "Blizzard",
                WeatherType.Dust => "Dusty",
                WeatherType.Sandstorm => "Sandstorm",
                WeatherType.Fog => "Fog",
                WeatherType.Toxic => "Toxic Atmosphere",
                WeatherType.AcidRain => "Acid Rain",
                _ => "Unknown"
            };
        }

        /// <summary>
        /// Computes a wind descriptor from the current wind speed.
        /// </summary>
        public string GetWindDescription()
        {
            // Checks run in ascending order with exclusive upper bounds, so exactly 10 m/s reads
            // "Windy". Anything from 100 up, such as a gas giant near its 500 m/s limit, reads
            // "Hurricane". The check uses the current eased WindSpeed, not the target.
            if (WindSpeed < 1f) return "Calm";
            if (WindSpeed < 5f) return "Light Breeze";
            if (WindSpeed < 10f) return "Breeze";
            if (WindSpeed < 20f) return "Windy";
            if (WindSpeed < 30f) return "Strong Wind";
            if (WindSpeed < 50f) return "Gale";
            if (WindSpeed < 100f) return "Storm";
            return "Hurricane";
        }
    }
}
