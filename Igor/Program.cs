using System;
using System.Linq;
using CatalogueUpdater.Business;
using IgorJobBase;

namespace Igor
{
    public static class Program
    {
        private static readonly IIgorJob[] Jobs = { new UpdateCarCatalogueJob() };

        /// <summary>
        /// The first argument picks the job whose switch it matches; the rest go to the job.
        /// </summary>
        public static int Main(string[] args)
        {
            var job = args.Length > 0 ? Jobs.FirstOrDefault(j => j.SwitchMatch(args[0])) : null;
            if (job == null)
            {
                if (args.Length > 0)
                {
                    Console.WriteLine($"Unknown switch: {args[0]}");
                }

                Console.WriteLine("Jobs:");
                foreach (var known in Jobs)
                {
                    Console.WriteLine($"  {known.Switch}  {known.HelpText}");
                }

                return args.Length > 0 ? 1 : 0;
            }

            job.SetOutput(Console.Write);
            job.Execute(args.Skip(1).ToArray<object>());
            return 0;
        }
    }
}
