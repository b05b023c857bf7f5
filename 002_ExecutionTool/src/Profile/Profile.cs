namespace ExecutionTool.Profile
{
    using System.Runtime.Serialization;

    /// <summary>
    /// A named set of endpoints and the orchestration of the steps that run on them.
    /// </summary>
    [DataContract]
    public class Profile
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public Orchestration Orchestration { get; set; }

        [DataMember]
        public SqlAzureLocation Source { get; set; }

        [DataMember]
        public AzureStorageLocation TargetAzureStorage { get; set; }

        [DataMember]
        public OnPremisesLocation TargetOnPremisesLocation { get; set; }

        [DataMember]
        public SqlAzureLocation TargetSqlAzureVerification { get; set; }

        /// <summary>
        /// Checks that the profile has a name, a source, an orchestration and a target for every
        /// step that the orchestration turns on.
        /// </summary>
        /// <exception cref="ValidationException">The profile is incomplete.</exception>
        public void Validate()
        {
            if (string.IsNullOrWhiteSpace(this.Name))
            {
                throw new ValidationException("The profile name must be specified.", this.Name);
            }

            if (this.Source == null)
            {
                throw new ValidationException("The source database must be specified.", this.Name);
            }

            if (this.Orchestration == null)
            {
                throw new ValidationException("The orchestration must be specified.", this.Name);
            }

            if (this.Orchestration.Export && this.TargetAzureStorage == null)
            {
                throw new ValidationException("Export needs the target Azure storage.", this.Name);
            }

            if (this.Orchestration.VerifyExport && this.TargetSqlAzureVerification == null)
            {
                throw new ValidationException("Export verification needs the target SQL Azure verification server.", this.Name);
            }

            if (this.Orchestration.CopyToOnPremises && this.TargetOnPremisesLocation == null)
            {
                throw new ValidationException("Copying to on-premises needs the target on-premises location.", this.Name);
            }
        }
    }
}
