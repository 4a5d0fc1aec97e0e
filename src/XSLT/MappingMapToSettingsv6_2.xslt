<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
	<xsl:import href="Identity.xslt"/>
	<!-- A 6.0 root may have no version: it gets one, which Update_Settings rewrites after each step. -->
	<xsl:template match="/Settings">
		<xsl:copy>
			<xsl:attribute name="version">6.2</xsl:attribute>
			<xsl:apply-templates select="@*|node()"/>
		</xsl:copy>
	</xsl:template>
</xsl:stylesheet>
