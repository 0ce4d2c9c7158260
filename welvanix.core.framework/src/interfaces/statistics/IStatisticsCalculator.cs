/*
 * Runs a three-step calculation: StartStatisticsCalculation returns an opaque context object,
 * ProcessCounter is fed that context with each counter, and FinishStatisticsCalculation turns the
 * context plus a total claim count into StatisticsData. Starting also takes a mode, a
 * hasResultCodes flag and a predicate over integer result codes.
 */
using welvanix.core.framework.constants.statistics;
using welvanix.core.framework.data.statistics;
using welvanix.core.framework.interfaces.services;
using System;

namespace welvanix.core.framework.interfaces.statistics
{
   public interface IStatisticsCalculator : IFeature
   {
      object StartStatisticsCalculation(QueryStatisticsData queryStatistics, StatisticCalculationModes statisticCalculationMode, bool hasResultCodes, Func<int, bool> isSuccessResultCode);

      void ProcessCounter(object context, DateTime intervalStartDate, int claimId, int technologyId, string analyzerId, int resultCode, int riskCategory, int count);

      StatisticsData FinishStatisticsCalculation(object context, int totalClaimCount);
   }
}
