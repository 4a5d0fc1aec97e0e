<?xml version="1.0" encoding="utf-8"?>
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform">
	<xsl:import href="Identity.xslt"/>
	<!-- The guid is the name of the system's folder under User, which older data took from its name. -->
	<xsl:template match="/*/System">
		<xsl:copy>
			<xsl:attribute name="guid"><xsl:value-of select="@name"/></xsl:attribute>
			<xsl:apply-templates select="@*|node()"/>
		</xsl:copy>
	</xsl:template>
</xsl:stylesheet>
