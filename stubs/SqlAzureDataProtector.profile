<?xml version="1.0" encoding="utf-8"?>
<ArrayOfProfile xmlns:i="http://www.w3.org/2001/XMLSchema-instance" xmlns="http://schemas.datacontract.org/2004/07/ExecutionTool.Profile">
	<Profile>
		<Name>LocalTco</Name>
		<Orchestration>
			<CopyDatabase>false</CopyDatabase>
			<CopyToOnPremises>false</CopyToOnPremises>
			<DaysToKeep>0</DaysToKeep>
			<Export>false</Export>
			<NotificationList i:nil="true" />
			<VerifyExport>false</VerifyExport>
		</Orchestration>
		<Source>
			<DatabaseName>pocdb</DatabaseName>
			<EncryptedPassword>+x/jbuu+vyy/velBrm4x95TMhB1xsSEPUN6JXsqexLo=</EncryptedPassword>
			<ServerName>sourcesrv.database.windows.net</ServerName>
			<UserName>sqladmin</UserName>
		</Source>
		<TargetAzureStorage i:nil="true" />
		<TargetOnPremisesLocation i:nil="true" />
		<TargetSqlAzureVerification i:nil="true" />
	</Profile>
	<Profile>
		<Name>LocalTcoWrongPassword</Name>
		<Orchestration>
			<CopyDatabase>false</CopyDatabase>
			<CopyToOnPremises>false</CopyToOnPremises>
			<DaysToKeep>0</DaysToKeep>
			<Export>false</Export>
			<NotificationList i:nil="true" />
			<VerifyExport>false</VerifyExport>
		</Orchestration>
		<Source>
			<DatabaseName>pocdb</DatabaseName>
			<EncryptedPassword>yDM62t6OuckDOSkTa1g53g==</EncryptedPassword>
			<ServerName>sourcesrv.database.windows.net</ServerName>
			<UserName>sqladmin</UserName>
		</Source>
		<TargetAzureStorage i:nil="true" />
		<TargetOnPremisesLocation i:nil="true" />
		<TargetSqlAzureVerification i:nil="true" />
	</Profile>
</ArrayOfProfile>