using System;
using UnityEngine;

namespace BeastBreaker.Data
{
    public class LinearTable : ScriptableObject
    {
        // Points as [x, y], in rising x
        public float[][] points;

        // Reads the table between its points linearly, and flat beyond its ends
        public float Evaluate(float x)
        {
            if (x <= points[0][0])
            {
                return points[0][1];
            }
            for (int i = 1; i < points.Length; i++)
            {
                if (x <= points[i][0])
                {
                    float t = (x - points[i - 1][0]) / (points[i][0] - points[i - 1][0]);
                    return points[i - 1][1] + t * (points[i][1] - points[i - 1][1]);
                }
            }
            return points[points.Length - 1][1];
        }
    }

    public static class LevelUpValues
    {
        // The experience at which that renown level starts
        public static int CalculateXPForLevel(int level, LinearTable table)
        {
            return (int)Math.Round(table.Evaluate(level));
        }
    }
}
